// Stand-ins for the dialogs, controls and window helpers of the maker's libraries (Base.Sysout,
// Base.BasePresentDialog, Utilities.Utilities, TPMSupport.StatusControl, TrignoConfigControl and
// PairingWait): plain Windows Forms doing their work on top of the TPM stand-in.
using System;
using System.Drawing;
using System.Windows.Forms;
using TPMSupport;

namespace Base
{
    public static class Sysout
    {
        public static Form MF;
    }

    public class BasePresentDialog : Form
    {
        public BasePresentDialog()
        {
            Text = "Base Station";
            ClientSize = new Size(330, 96);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = "No base station is connected. Press OK to go on, or Cancel to close the program.", Location = new Point(12, 12), Size = new Size(306, 36) });
            AcceptButton = Dialogs.AddButton(this, "OK", DialogResult.OK, 162);
            CancelButton = Dialogs.AddButton(this, "Cancel", DialogResult.Cancel, 243);
        }
    }

    internal static class Dialogs
    {
        public static Button AddButton(Form form, string text, DialogResult result, int x)
        {
            Button button = new Button { Text = text, DialogResult = result, Location = new Point(x, form.ClientSize.Height - 35) };
            form.Controls.Add(button);
            return button;
        }
    }
}

namespace Utilities
{
    public static class Utilities
    {
        public static void FlashWindow(IntPtr handle)
        {
            Form form = Control.FromHandle(handle) as Form;
            if (form != null)
                form.Activate();
        }

        public static void SetForegroundWindow(IntPtr handle)
        {
            Control window = Control.FromHandle(handle);
            if (window != null)
                window.BringToFront();
        }
    }
}

namespace TPMSupport
{
    // The 16 slots of the base, kept current while started and the base is in monitor mode.
    public class StatusControl : UserControl
    {
        public TPM tpm;
        private readonly Label[] slots = new Label[16];
        private readonly Timer refresh = new Timer { Interval = 500 };

        public StatusControl()
        {
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = new Label { Location = new Point(4, 4 + 26 * i), Size = new Size(444, 24), BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleLeft };
                Controls.Add(slots[i]);
            }
            refresh.Tick += delegate { ShowSlots(); };
        }

        public void Start()
        {
            ShowSlots();
            refresh.Start();
        }

        public void Stop()
        {
            refresh.Stop();
        }

        private void ShowSlots()
        {
            if (!tpm.Monitoring)
                return;
            for (int i = 0; i < slots.Length; i++)
            {
                Sensor sensor = tpm.sensors[i];
                bool paired = sensor.sensorID != 0 || sensor.sensorFw != 0;
                slots[i].Text = "Sensor " + (i + 1) + ": " + (paired ? String.Format("{0}  SID-{1:0000}  mode {2}", (SensorType)sensor.SensorType, sensor.sensorID, sensor.digitalIO + 1) : "empty");
                slots[i].BackColor = paired ? Color.PaleGreen : SystemColors.Control;
            }
        }
    }

    // The SDK settings of the base, each saved when changed; they take effect at the next start.
    public class TrignoConfigControl : UserControl
    {
        private int row;

        public TrignoConfigControl(TPM tpm, bool sdk)
        {
            WSSettings s = WSSettingsManager.Get().Settings;
            Size = new Size(320, 140);
            CheckBox output = new CheckBox { Text = "Serve data to SDK clients", Checked = s.EnableDigitalOutput, Location = new Point(4, 4), Size = new Size(300, 24) };
            output.CheckedChanged += delegate { s.EnableDigitalOutput = output.Checked; WSSettingsManager.Get().SaveSettings(true); };
            Controls.Add(output);
            AddPort("Command port", s.CommandPort, v => s.CommandPort = v);
            AddPort("EMG data port", s.HFDataPort, v => s.HFDataPort = v);
            AddPort("ACC data port", s.LFDataPort, v => s.LFDataPort = v);
        }

        private void AddPort(string name, int value, Action<int> set)
        {
            int y = 34 + 30 * row++;
            NumericUpDown port = new NumericUpDown { Name = name, Minimum = 1, Maximum = 65535, Value = value, Location = new Point(150, y), Size = new Size(100, 24) };
            port.ValueChanged += delegate { set((int)port.Value); WSSettingsManager.Get().SaveSettings(true); };
            Controls.Add(new Label { Text = name, Location = new Point(4, y + 2), Size = new Size(140, 24) });
            Controls.Add(port);
        }
    }

    // Waits for the sensor to answer the base's pairing of slot sensorNumber; Cancel leaves sensorType
    // at NONE (31), nothing paired.
    public class PairingWait : Form
    {
        public TPM tpm;
        public byte sensorNumber;
        public byte sensorType = (byte)SensorType.NONE;
        public UInt32 id;
        public UInt16 fw;
        private readonly Label message = new Label { Location = new Point(12, 12), Size = new Size(306, 36) };
        private readonly Timer answer = new Timer { Interval = 500 };

        public PairingWait()
        {
            Text = "Pairing";
            ClientSize = new Size(330, 96);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(message);
            CancelButton = Base.Dialogs.AddButton(this, "Cancel", DialogResult.Cancel, 243);
            answer.Tick += delegate
            {
                answer.Stop();
                tpm.PairSensor(sensorNumber, out id, out fw, out sensorType);
                DialogResult = DialogResult.OK;
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            message.Text = "Press and hold the button of the sensor to pair with slot " + (sensorNumber + 1) + ".";
            answer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            answer.Stop();
            base.OnFormClosed(e);
        }
    }
}
