/*
 * Drives the main window end to end in xUnit facts. Each test opens a TPMControlWindow through
 * Open and lets it run with Bench.Pump. It then finds controls by text or type and checks labels,
 * colours, enabled states, the saved settings file and what an SdkClient on the command port
 * receives. Any dialog the window raises is answered by a handler registered with Bench.WhenOpen
 * before the call that shows it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Base;
using TPMSupport;
using Xunit;

namespace TPMControlUtility.Tests
{
    // The main window as Main runs it, on the stand-in base, under a display.
    public class WindowTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so each test gets its own settings from
        /// Bench.Fresh. Tests read ports from this object and change pin and gain values on it.
        /// </summary>
        private readonly WSSettings settings = Bench.Fresh();

        private static TPMControlWindow Open()
        {
            TPMControlWindow window = new TPMControlWindow();
            window.Show();
            // Pumping after Show lets the window's startup work run before the caller inspects any
            // control.
            Bench.Pump(100);
            return window;
        }

        private static T Find<T>(Form window, string text) where T : Control
        {
            // The match is on the exact Text, so changing a caption in the window breaks every
            // lookup that uses it.
            return Bench.Find<T>(window, c => c.Text == text);
        }

        [Fact]
        public void StartShowsTheWindow()
        {
            TPMControlWindow window = Open();
            Assert.Equal("TPM Control Utility 2.6.9", window.Text);
            Assert.NotNull(Find<Label>(window, "Stopped"));
            Assert.NotNull(Find<Button>(window, "Configure").Image);
            Assert.Equal(new Size(447, 29), Bench.Find<PictureBox>(window, p => p.Image != null && p.Width > 400).Image.Size);
            Assert.NotNull(window.Icon);
            Find<Button>(window, "Close").PerformClick();
            Assert.True(window.IsDisposed);
        }

        [Fact]
        public void NoBaseAsksFirst()
        {
            Environment.SetEnvironmentVariable("TPM_STANDIN_BASES", "0");
            // The handler must be registered before Open, because the dialog appears while the
            // window is still starting.
            Bench.WhenOpen<BasePresentDialog>(d => ((Button)d.CancelButton).PerformClick());
            TPMControlWindow cancelled = Open();
            Assert.True(cancelled.IsDisposed);
            // Once the dialog is cancelled, nothing accepts connections on the command port, so
            // building a client throws.
            Assert.Throws<SocketException>(() => new SdkClient(settings.CommandPort));

            Bench.WhenOpen<BasePresentDialog>(d => ((Button)d.AcceptButton).PerformClick());
            TPMControlWindow goesOn = Open();
            // Accepting lets startup go on, so the status control ends up holding a connected tpm.
            Assert.NotNull(Bench.Find<StatusControl>(goesOn, c => true).tpm);
            goesOn.Close();
        }

        [Fact]
        public void ConnectsAndMonitorsTheBase()
        {
            Bench.Base(1);
            settings.DGMDigPin1 = 2;
            TPMControlWindow window = Open();
            StatusControl status = Bench.Find<StatusControl>(window, c => true);
            Assert.Same(window, Sysout.MF);
            // With DGMDigPin1 set to 2 before opening, sensor index 1 is expected to report
            // digitalIO 1 as soon as the window is up.
            Assert.Equal(1, status.tpm.sensors[1].digitalIO);
            Bench.Pump(700);
            Assert.NotNull(Bench.Find<Label>(status, l => l.Text == "Sensor 2: TRIGNO_IMU  SID-2402  mode 2"));
            Assert.NotNull(Bench.Find<Label>(status, l => l.Text == "Sensor 3: empty"));

            // Changing the pins afterwards shows up in the sensor label only after another pump,
            // where mode 2 becomes mode 3.
            status.tpm.SetDigitalIOPins(0, 2);
            Bench.Pump(700);
            Assert.NotNull(Bench.Find<Label>(status, l => l.Text == "Sensor 2: TRIGNO_IMU  SID-2402  mode 3"));
            window.Close();
        }

        [Fact]
        public void ShowsRemoteUsersAndTheirStreaming()
        {
            Bench.Base(0);
            TPMControlWindow window = Open();
            Label running = Find<Label>(window, "Stopped");
            Button configure = Find<Button>(window, "Configure");
            using (SdkClient client = new SdkClient(settings.CommandPort))
            using (TcpClient emg = new TcpClient())
            {
                emg.Connect(IPAddress.Loopback, settings.HFDataPort);
                Bench.Pump(700);
                Assert.Equal("Remote (1 user)", running.Text);
                Assert.Equal(Color.Orange, running.BackColor);
                // Connecting the data client is expected to leave gain 909 in the shared settings.
                // The test then writes 1 so the next check can show that START does not reset it.
                Assert.Equal(909, settings.HFChannelGain[0]);

                settings.HFChannelGain[0] = 1;
                Assert.Equal("OK", client.Send("START"));
                Bench.Pump(700);
                Assert.Equal(Color.LimeGreen, running.BackColor);
                // Configure stays disabled while streaming runs and comes back after STOP.
                Assert.False(configure.Enabled);
                Assert.Equal(1, settings.HFChannelGain[0]);

                Assert.Equal("OK", client.Send("STOP"));
                Bench.Pump(700);
                Assert.Equal(Color.Orange, running.BackColor);
                Assert.True(configure.Enabled);
            }
            Bench.Pump(700);
            // The count drops only after both clients are disposed and the window has pumped
            // again.
            Assert.Equal("Remote (0 users)", running.Text);
            window.Close();
        }

        [Fact]
        public void ConfigureSavesAChangedSetting()
        {
            TPMControlWindow window = Open();
            Size margin = Size.Empty;
            Bench.WhenOpen<ConfigContainer>(cc =>
            {
                TrignoConfigControl control = Bench.Find<TrignoConfigControl>(cc, c => true);
                Button close = Find<Button>(cc, "Close");
                // Margin is the container size minus the config control and the Close button's
                // height, which is expected to come to 24 by 60.
                margin = cc.Size - control.Size - new Size(0, close.Height);
                Bench.Find<NumericUpDown>(control, n => n.Name == "Command port").Value = 50100;
                close.PerformClick();
            });
            Find<Button>(window, "Configure").PerformClick();
            Assert.Equal(new Size(24, 60), margin);
            // The saved file is read from the directory named by the TPM_STANDIN_DIR variable.
            Assert.Contains("<CommandPort>50100</CommandPort>", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("TPM_STANDIN_DIR"), "settings.xml")));
            window.Close();
        }

        [Fact]
        public void CloseStopsAndDisconnectsTheBase()
        {
            Bench.Base(0);
            TPMControlWindow window = Open();
            using (SdkClient client = new SdkClient(settings.CommandPort))
            using (TcpClient emg = new TcpClient())
            {
                emg.Connect(IPAddress.Loopback, settings.HFDataPort);
                Bench.Pump(200);
                Assert.Equal("OK", client.Send("START"));
                Find<Button>(window, "Close").PerformClick();
                Assert.True(window.IsDisposed);
                // Closing while streaming must send STOPPED to the connected client before the
                // window is disposed.
                Assert.Equal("STOPPED", client.Read());
            }
        }

        [Fact]
        public void HelpSaysWhenItIsNotAvailable()
        {
            TPMControlWindow window = Open();
            string said = null;
            Bench.WhenOpen<Form>(box =>
            {
                said = box.GetType().Name;
                box.Close();
            }, f => !(f is TPMControlWindow));
            Message help = Message.Create(window.Handle, 274, (IntPtr)1002, IntPtr.Zero);
            // WndProc is not public, so reflection is used to deliver the message straight to the
            // window.
            typeof(TPMControlWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { help });
            Assert.Equal("MessageBoxForm", said);
            window.Close();
        }
    }
}
