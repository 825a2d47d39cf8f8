using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TPMSupport;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TPMControlUtility.Tests
{
    // The stand-in base with its files in a fresh folder, and the SDK ports on free ports of this machine.
    static class Bench
    {
        public static WSSettings Fresh()
        {
            // Store reads this variable on every load and save, so flash and cache files from
            // earlier tests are not seen, and a base built after this starts with empty slots.
            Environment.SetEnvironmentVariable("TPM_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "tpm-tests", Guid.NewGuid().ToString("N")));
            // Removing the variable makes CountConnectedBases fall back to one connected base.
            Environment.SetEnvironmentVariable("TPM_STANDIN_BASES", null);
            // The singleton is loaded once per process, so this is the same object in every test;
            // only the ports and pins are reset here.
            WSSettings s = WSSettingsManager.Get().Settings;
            s.CommandPort = FreePort();
            s.HFDataPort = FreePort();
            s.LFDataPort = FreePort();
            s.DGMDigPin1 = s.DGMDigPin2 = 0;
            return s;
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener stops at once so the server
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Pairs the simulated sensors of these slots as if paired before (the base's flash).
        public static TPM Base(params int[] slots)
        {
            TPM tpm = new TPM();
            tpm.Init(true, true);
            foreach (int slot in slots)
            {
                UInt32 id;
                UInt16 fw;
                byte type;
                tpm.PairSensor((byte)slot, out id, out fw, out type);
                tpm.sensorInfo[slot] = new SensorInfo { Serial = id, Firmware = fw, Type = type };
                tpm.WriteFlashSensorData(slot);
            }
            return tpm;
        }

        public static void Pump(int ms)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // Acts on the first open form of type T once it shows up (from inside a modal loop too).
        public static void WhenOpen<T>(Action<T> act, Func<T, bool> match = null) where T : Form
        {
            // A Windows Forms timer ticks through the UI thread's message loop, so it fires inside
            // ShowDialog's modal loop too; stopping it first makes act run once.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(match ?? (f => true));
                if (form == null)
                    return;
                timer.Stop();
                act(form);
            };
            timer.Start();
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                // Depth-first: a control is tested before its children, and null comes back only
                // when nothing in the tree matches.
                T found = (c as T) != null && match((T)c) ? (T)c : Find(c, match);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    // An SDK client of the command port.
    class SdkClient : IDisposable
    {
        private readonly TcpClient tcp = new TcpClient();
        public readonly string Welcome;

        public SdkClient(int port)
        {
            tcp.Connect(IPAddress.Loopback, port);
            tcp.ReceiveTimeout = 10000;
            Welcome = Read();
        }

        public string Send(string command)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n\r\n");
            tcp.GetStream().Write(bytes, 0, bytes.Length);
            return Read();
        }

        public string Read()
        {
            StringBuilder reply = new StringBuilder();
            // Reads one byte at a time until a blank line ends the message or the server closes;
            // Trim then drops the terminator.
            while (!reply.ToString().EndsWith("\r\n\r\n"))
            {
                int b = tcp.GetStream().ReadByte();
                if (b < 0)
                    break;
                reply.Append((char)b);
            }
            return reply.ToString().Trim();
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}
