using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TPMSupport;
using Xunit;

namespace TPMControlUtility.Tests
{
    // The SDK command and data ports of TrignoSdkServer over loopback, on the stand-in base.
    public class SdkServerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a fresh folder and free
        /// ports; the clients below connect to these ports.
        /// </summary>
        private readonly WSSettings settings = Bench.Fresh();

        private TrignoSdkServer Serve(TPM tpm)
        {
            TrignoSdkServer server = new TrignoSdkServer(tpm);
            server.version = "2.6.9";
            // Gives the server time to open its ports before the test connects; the version set
            // above appears in the welcome line.
            Thread.Sleep(200);
            return server;
        }

        [Fact]
        public void Queries()
        {
            Serve(Bench.Base());
            using (SdkClient master = new SdkClient(settings.CommandPort))
            {
                Assert.Equal("Evrelix TPM System Digital Protocol Version 2.6.9", master.Welcome);
                Assert.Equal("2.0", master.Send("VERSION?"));
                // A fresh base has no trigger set, and upsampling starts on.
                Assert.Equal("START OFF STOP OFF", master.Send("TRIGGER?"));
                Assert.Equal("UPSAMPLING ON", master.Send("UPSAMPLING?"));
                Assert.Equal("Firmware: MA0105-BE0320-DS0211", master.Send("BASE FIRMWARE?"));
                Assert.Equal("TPMID: 1234", master.Send("BASE SERIAL?"));
                Assert.StartsWith("THIS COMMAND HAS BEEN DEPRECATED", master.Send("RATE 2000"));
                Assert.Equal("INVALID COMMAND", master.Send("HELLO?"));
                Assert.Equal("BYE", master.Send("QUIT"));
            }
        }

        [Fact]
        public void TriggerIsTheMastersAndUpsamplingIsShared()
        {
            Serve(Bench.Base());
            using (SdkClient master = new SdkClient(settings.CommandPort))
            using (SdkClient second = new SdkClient(settings.CommandPort))
            {
                // The first client to connect is the master: only it may set the trigger, while
                // UPSAMPLE from any client changes the setting for all.
                Assert.Equal("OK", master.Send("TRIGGER START ON"));
                Assert.Equal("INVALID COMMAND", master.Send("TRIGGER STOP MAYBE"));
                Assert.Equal("CANNOT COMPLETE", second.Send("TRIGGER STOP ON"));
                Assert.Equal("START ON STOP OFF", second.Send("TRIGGER?"));
                Assert.Equal("OK", second.Send("UPSAMPLE OFF"));
                Assert.Equal("UPSAMPLING OFF", master.Send("UPSAMPLING?"));
            }
        }

        [Fact]
        public void SensorQueries()
        {
            Serve(Bench.Base(0, 1));
            using (SdkClient client = new SdkClient(settings.CommandPort))
            {
                // SDK sensor numbers are one-based: SENSOR 1 is slot 0, serial 1201 of type
                // TRIGNO, and SENSOR 2 is slot 1, serial 2402, an IMU.
                Assert.Equal("YES", client.Send("SENSOR 1 PAIRED?"));
                Assert.Equal("A", client.Send("SENSOR 1 TYPE?"));
                Assert.Equal("4", client.Send("SENSOR 1 CHANNELCOUNT?"));
                Assert.Equal("01-07", client.Send("SENSOR 1 FIRMWARE?"));
                Assert.Equal("SID-2402", client.Send("SENSOR 2 SERIAL?"));
                Assert.Equal("K", client.Send("SENSOR 2 TYPE?"));
                Assert.Equal("10", client.Send("SENSOR 2 CHANNELCOUNT?"));
                // Pins are zero, so conf is 0: SensorTrigno takes 1.5 g when bit 0 of conf is
                // clear, and its EMG gain is 909.
                Assert.Equal("MODE 1 (ACC 1.5g)", client.Send("SENSOR 1 MODE?"));
                Assert.Equal("909", client.Send("SENSOR 1 CHANNEL 1 GAIN?"));
                Assert.Equal("G", client.Send("SENSOR 1 CHANNEL 2 UNITS?"));
                // IMU channel 5 is index 4, below 7, so a gyroscope channel; SENSOR 1 has only
                // four channels, so its channel 5 is refused.
                Assert.Equal("degrees/second", client.Send("SENSOR 2 CHANNEL 5 UNITS?"));
                Assert.Equal("INVALID CHANNEL NUMBER", client.Send("SENSOR 1 CHANNEL 5 UNITS?"));
                Assert.Equal("NO", client.Send("SENSOR 3 PAIRED?"));
                Assert.Equal("INVALID SENSOR NUMBER. INFORMATION ONLY AVAILABLE FOR SENSORS THAT ARE CURRENTLY PAIRED", client.Send("SENSOR 3 TYPE?"));
                Assert.Equal("INVALID SENSOR NUMBER.", client.Send("SENSOR 17 PAIRED?"));
            }
        }

        [Fact]
        public void SetModeSendsThePinsAndSavesThem()
        {
            TPM tpm = Bench.Base(0, 1);
            Serve(tpm);
            using (SdkClient client = new SdkClient(settings.CommandPort))
            {
                // Mode 3 is IO value 2: slot 1 sets bit 1 of pin2, so pin2 = 1 << 1 = 2 and
                // digitalIO = 0 | 1 << 1 = 2, which must also reach settings.xml.
                Assert.Equal("Sensor 2 set to MODE 3", client.Send("SENSOR 2 SETMODE 3"));
                Assert.Equal("MODE 3", client.Send("SENSOR 2 MODE?"));
                Assert.Equal(2, tpm.sensors[1].digitalIO);
                Assert.Equal(2, WSSettingsManager.Get().Settings.DGMDigPin2);
                Assert.Contains("<DGMDigPin2>2</DGMDigPin2>", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("TPM_STANDIN_DIR"), "settings.xml")));
                // SensorTrigno has two modes, so 4 is lowered to 2 (conf 1, the 6 g range);
                // setting slot 0's bits leaves slot 1 in mode 3.
                Assert.Equal("Sensor 1 set to MODE 2 (Sensor only supports 2 modes)", client.Send("SENSOR 1 SETMODE 4"));
                Assert.Equal("MODE 2 (ACC 6g)", client.Send("SENSOR 1 MODE?"));
                Assert.Equal("MODE 3", client.Send("SENSOR 2 MODE?"));
                Assert.Equal("INVALID MODE (MUST BE MODE 1-4)", client.Send("SENSOR 1 SETMODE 9"));
            }
        }

        [Fact]
        public void PairStoresTheSensorAndMovesItFromItsOldSlot()
        {
            TPM tpm = Bench.Base();
            Serve(tpm);
            using (SdkClient client = new SdkClient(settings.CommandPort))
            {
                // The acknowledgement and the completion arrive as two messages, so the second is
                // read separately.
                Assert.Equal("PAIR INITIATED, PRESS AND HOLD SENSOR BUTTON TO COMPLETE PAIR", client.Send("SENSOR 2 PAIR"));
                Assert.Equal("SENSOR 2 PAIR COMPLETE", client.Read());
                Assert.Equal("SID-2402", client.Send("SENSOR 2 SERIAL?"));
                // Slot 1 answers with the IMU: EMG gain 909, and accelerometer gain 32768 / 2,
                // since conf 0 gives the 2 g range (2 << 0).
                Assert.Equal(909, settings.HFChannelGain[1]);
                Assert.Equal(32768 / 2f, settings.LFChannel1Gain[1]);

                // Slot 5 answers with the same sensor (5 % 4 = 1), so pairing there must empty
                // slot 1.
                client.Send("SENSOR 6 PAIR");
                Assert.Equal("SENSOR 6 PAIR COMPLETE", client.Read());
                Assert.Equal("NO", client.Send("SENSOR 2 PAIRED?"));
                Assert.Equal("SID-2402", client.Send("SENSOR 6 SERIAL?"));
                Assert.Equal(2402u, new SmartCache().Find(2402).Serial);
            }
            // A new TPM reading the flash file shows that both slot writes were saved.
            TPM restarted = new TPM();
            restarted.Init(true, true);
            Assert.Equal(0u, restarted.sensors[1].sensorID);
            Assert.Equal(2402u, restarted.sensors[5].sensorID);
        }

        [Fact]
        public void StreamsInterleavedChannelsUntilStopped()
        {
            TPM tpm = Bench.Base(0);
            TrignoSdkServer server = Serve(tpm);
            using (SdkClient client = new SdkClient(settings.CommandPort))
            {
                foreach (bool upsample in new[] { true, false })
                {
                    Assert.Equal("OK", client.Send(upsample ? "UPSAMPLE ON" : "UPSAMPLE OFF"));
                    using (TcpClient emg = Connect(settings.HFDataPort))
                    using (TcpClient acc = Connect(settings.LFDataPort))
                    {
                        Assert.Equal("OK", client.Send("START"));
                        Thread.Sleep(1000);
                        Assert.Equal("OK", client.Send("STOP"));
                        // EMG comes as 16 channels and ACC as 48 (three a slot) of 4-byte floats,
                        // so both counts must be whole frames.
                        long emgBytes = Drain(emg);
                        long accBytes = Drain(acc);
                        Assert.Equal(0, emgBytes % (16 * 4));
                        Assert.Equal(0, accBytes % (48 * 4));
                        // 27 upsampled EMG samples (26 at the base's rate) a channel to 2 ACC samples.
                        double ratio = (emgBytes / 16.0) / (accBytes / 48.0);
                        Assert.InRange(ratio, upsample ? 13.45 : 12.95, upsample ? 13.55 : 13.05);
                        // ACC runs at 1925.9259 / 13, about 148 samples a second, so one second of
                        // streaming gives between 100 and 200 a channel.
                        Assert.InRange(accBytes / 48 / 4, 100, 200);
                    }
                }
                // The last STOP already ended the stream, so a second STOP is refused.
                Assert.Equal("CANNOT COMPLETE", client.Send("STOP"));

                TcpClient last = Connect(settings.HFDataPort);
                Assert.Equal("OK", client.Send("START"));
                Thread.Sleep(200);
                // Closing the data connection mid-stream must end the run without a STOP.
                last.Close();
                SpinWait.SpinUntil(() => !server.configs[0].running, 5000);
                Assert.False(server.configs[0].running);
            }

            // The master leaving without QUIT ends its stream.
            SpinWait.SpinUntil(() => server.configs.Count == 0, 5000);
            using (TcpClient left = Connect(settings.HFDataPort))
            {
                using (SdkClient master = new SdkClient(settings.CommandPort))
                    Assert.Equal("OK", master.Send("START"));
                Thread.Sleep(500);
                byte[] buffer = new byte[65536];
                // Throws away what has arrived so far; if the stream really ended, nothing more
                // comes in the next 300 ms.
                while (left.Available > 0)
                    left.GetStream().Read(buffer, 0, buffer.Length);
                Thread.Sleep(300);
                Assert.Equal(0, left.Available);
            }
        }

        private static TcpClient Connect(int port)
        {
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            // Lets the server take the connection before the test sends START.
            Thread.Sleep(100);
            return client;
        }

        private static long Drain(TcpClient client)
        {
            // Counts bytes until 500 ms pass with no data; that timeout surfaces as an
            // IOException, which ends the count, as does a closed connection returning 0.
            client.ReceiveTimeout = 500;
            byte[] buffer = new byte[65536];
            long total = 0;
            try
            {
                int n;
                while ((n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    total += n;
            }
            catch (IOException)
            {
            }
            return total;
        }
    }
}
