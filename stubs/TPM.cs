// Stand-in for the maker's device library: TPMSupport (TPM, Sensor, SensorInfo, SensorType), DF.Frame
// and TPMComms.HipBaseComms. The base station is a device that can't be had here, so TPM simulates
// it: its flash is a file, and a small table of simulated sensors answers a pairing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DF;
using NationalInstruments.Analysis.Dsp.Filters;

namespace TPMComms
{
    public static class HipBaseComms
    {
        // The stand-in base counts as connected; TPM_STANDIN_BASES sets another count (0: no base).
        public static int CountConnectedBases()
        {
            int count;
            return Int32.TryParse(Environment.GetEnvironmentVariable("TPM_STANDIN_BASES"), out count) ? count : 1;
        }
    }
}

namespace DF
{
    public class Frame
    {
        public float[] data;
    }
}

namespace TPMSupport
{
    public enum SensorType
    {
        TRIGNO, TRIGNO_IM, TRIGNO_FSR, TRIGNO_MINI_LOAD_CELL, TRIGNO_MINI_GONIO, TRIGNO_MINI_GEN, TRIGNO_MINI_EEG,
        TRIGNO_EKG, TRIGNO_MINI_HEAD, TRIGNO_TRIGGER, TRIGNO_IMU, TRIGNO_LOAD_CELL, TRIGNO_MINI_POLY, TRIGNO_MINI_EMG,
        NONE = 31
    }

    public class SensorInfo
    {
        public UInt32 Serial;
        public UInt16 Firmware;
        public byte Type = (byte)SensorType.NONE;
    }

    // A slot as the base reports it.
    public class Sensor
    {
        public UInt32 sensorID;
        public UInt16 sensorFw;
        public byte SensorType = (byte)TPMSupport.SensorType.NONE;
        public byte digitalIO;
    }

    public class TPM
    {
        public const double EMG_RATE = 1925.9259;
        private const int BLOCK = 26; // EMG samples the base sends at a time: 2 low-frequency samples, 27 when upsampled

        private static readonly SensorInfo[] simulatedSensors =
        {
            new SensorInfo { Serial = 1201, Firmware = 0x0107, Type = (byte)SensorType.TRIGNO },
            new SensorInfo { Serial = 2402, Firmware = 0x0204, Type = (byte)SensorType.TRIGNO_IMU },
            new SensorInfo { Serial = 3603, Firmware = 0x0105, Type = (byte)SensorType.TRIGNO_EKG },
            new SensorInfo { Serial = 4804, Firmware = 0x0102, Type = (byte)SensorType.TRIGNO_IM },
        };
        private static readonly byte[] baseFirmware = { 0x01, 0x05, 0x02, 0x11, 0x03, 0x20 };
        private static readonly byte[] baseSerial = { 0x00, 0x12, 0x34 };
        private const string FLASH_FILE = "base_flash.xml";

        public Sensor[] sensors = new Sensor[16];
        public SensorInfo[] sensorInfo = new SensorInfo[16];
        private SensorInfo[] flash = new SensorInfo[16];

        public bool DiasbleStatWin { get; set; }
        public bool Sdk { get; set; }
        public bool Monitoring { get; private set; }
        public bool TriggerStart { get; private set; }
        public bool TriggerStop { get; private set; }

        private bool connected;
        private bool started;
        private readonly Stopwatch clock = new Stopwatch();
        private long blocksSent;

        public void Init(bool readFlash, bool startMonitor)
        {
            SensorInfo[] stored = readFlash ? Store.Load<SensorInfo[]>(FLASH_FILE) : null;
            for (int i = 0; i < 16; i++)
            {
                flash[i] = sensorInfo[i] = stored != null && i < stored.Length && stored[i] != null ? stored[i] : new SensorInfo();
                sensors[i] = new Sensor();
                UpdateSensor(i);
            }
            WSSettings settings = WSSettingsManager.Get().Settings;
            settings.FirmwareVersion = (byte[])baseFirmware.Clone();
            settings.SerialAddress = (byte[])baseSerial.Clone();
            connected = true;
            Monitoring = startMonitor;
        }

        // Stores slot n in the base's flash (a cleared SensorInfo empties it) and reports the slot anew.
        public void WriteFlashSensorData(int n)
        {
            flash[n] = sensorInfo[n];
            Store.Save(FLASH_FILE, flash);
            UpdateSensor(n);
        }

        private void UpdateSensor(int n)
        {
            sensors[n].sensorID = sensorInfo[n].Serial;
            sensors[n].sensorFw = sensorInfo[n].Firmware;
            sensors[n].SensorType = sensorInfo[n].Type;
        }

        public SensorInfo GetSensorInfo(int n)
        {
            return sensorInfo[n];
        }

        public void UpdateGainAndOffset(int n, SensorInfo si)
        {
            sensors[n].SensorType = si.Type;
        }

        // The sensor that answers a pairing in this slot; none while the base is disconnected.
        public void PairSensor(byte slot, out UInt32 id, out UInt16 fw, out byte type)
        {
            SensorInfo answer = connected ? simulatedSensors[slot % simulatedSensors.Length] : new SensorInfo();
            id = answer.Serial;
            fw = answer.Firmware;
            type = answer.Type;
        }

        // Bit n of pin1 and pin2 set the two digital IO lines of the sensor in slot n.
        public void SetDigitalIOPins(UInt16 pin1, UInt16 pin2)
        {
            for (int i = 0; i < 16; i++)
                sensors[i].digitalIO = (byte)(((pin1 >> i) & 1) | (((pin2 >> i) & 1) << 1));
        }

        public void StartMonitorMode()
        {
            Monitoring = connected;
        }

        public void StopMonitorMode()
        {
            Monitoring = false;
        }

        public void Disconnect(bool stopSensors)
        {
            started = false;
            connected = false;
            Monitoring = false;
        }

        public void Config(int channels, bool[] enabled, bool triggerStart, bool triggerStop, bool option1, int option2, bool option3)
        {
            TriggerStart = triggerStart;
            TriggerStop = triggerStop;
        }

        public void Start()
        {
            started = connected;
            blocksSent = 0;
            clock.Restart();
        }

        public void Stop()
        {
            started = false;
        }

        // Waits for the samples due since the last call and adds them as one frame to each of the 64
        // channels (4n: EMG of slot n, 4n+1..4n+3: its low-frequency channels, 13 EMG samples to one).
        // Gives false once the base is stopped or disconnected.
        public bool GetDataSdk(List<Frame>[] data)
        {
            if (!clock.IsRunning)
                return false;
            long due;
            while ((due = (long)(clock.Elapsed.TotalSeconds * EMG_RATE / BLOCK) - blocksSent) < 1)
                Thread.Sleep(2);
            double start = blocksSent * BLOCK / EMG_RATE;
            blocksSent += due;
            for (int c = 0; c < data.Length; c++)
            {
                int slot = c / 4;
                int kind = c % 4;
                double rate = kind == 0 ? EMG_RATE : EMG_RATE / 13;
                float[] samples = new float[(int)due * (kind == 0 ? BLOCK : BLOCK / 13)];
                if (sensors[slot].sensorID != 0 || sensors[slot].sensorFw != 0)
                    for (int k = 0; k < samples.Length; k++)
                        samples[k] = (float)((kind + 1) * Math.Sin(2 * Math.PI * (kind == 0 ? 40 + 10 * slot : 1 + slot) * (start + k / rate)));
                data[c].Add(new Frame { data = samples });
            }
            return started && connected;
        }

        // Resamples 1925.9259 Hz EMG to 2000 Hz (27 samples out for 26 in) and low-pass filters it.
        public static float[] UpsampleEMG(float[] samples, IirFilterBase filter)
        {
            float[] result = new float[samples.Length * 27 / 26];
            for (int k = 0; k < result.Length; k++)
            {
                double position = k * 26.0 / 27;
                int i = (int)position;
                double fraction = position - i;
                result[k] = (float)(samples[i] * (1 - fraction) + samples[Math.Min(i + 1, samples.Length - 1)] * fraction);
            }
            return filter.FilterData(result);
        }
    }
}
