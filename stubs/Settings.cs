// Stand-in for the maker's settings and sensor cache (WSSettingsManager, WSSettings, SmartCache) and
// the stand-in base's flash: XML files in the folder that TPM_STANDIN_DIR names, else in the
// user's application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace TPMSupport
{
    internal static class Store
    {
        private static string PathOf(string name)
        {
            string folder = Environment.GetEnvironmentVariable("TPM_STANDIN_DIR");
            if (String.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TPMControlUtility");
            return Path.Combine(folder, name);
        }

        public static T Load<T>(string name) where T : class
        {
            string path = PathOf(name);
            if (!File.Exists(path))
                return null;
            using (FileStream file = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(file);
        }

        public static void Save<T>(string name, T value)
        {
            string path = PathOf(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = File.Create(path))
                new XmlSerializer(typeof(T)).Serialize(file, value);
        }
    }

    public class WSSettings
    {
        public bool EnableDigitalOutput = true;
        public int CommandPort = 50040;
        public int HFDataPort = 50041;
        public int LFDataPort = 50042;
        public UInt16 DGMDigPin1;
        public UInt16 DGMDigPin2;
        public byte[] FirmwareVersion = new byte[6];
        public byte[] SerialAddress = new byte[3];
        public float[] HFChannelGain = Ones();
        public float[] LFChannel1Gain = Ones();
        public float[] LFChannel2Gain = Ones();
        public float[] LFChannel3Gain = Ones();
        public float[] HFChannelOffsets = new float[16];
        public float[] LFChannel1Offsets = new float[16];
        public float[] LFChannel2Offsets = new float[16];
        public float[] LFChannel3Offsets = new float[16];

        private static float[] Ones()
        {
            return Enumerable.Repeat(1f, 16).ToArray();
        }
    }

    public class WSSettingsManager
    {
        private const string FILE = "settings.xml";
        private static readonly object sync = new object();
        private static WSSettingsManager instance;

        public WSSettings Settings { get; private set; }

        public static WSSettingsManager Get()
        {
            lock (sync)
            {
                if (instance == null)
                    instance = new WSSettingsManager { Settings = Store.Load<WSSettings>(FILE) ?? new WSSettings() };
                return instance;
            }
        }

        public void SaveSettings(bool quiet)
        {
            lock (sync)
                Store.Save(FILE, Settings);
        }
    }

    // The sensors met before, by serial.
    public class SmartCache
    {
        private const string FILE = "smartcache.xml";
        private readonly List<SensorInfo> table;

        public SmartCache()
        {
            table = Store.Load<List<SensorInfo>>(FILE) ?? new List<SensorInfo>();
        }

        public SensorInfo Find(UInt32 serial)
        {
            return table.Find(si => si.Serial == serial);
        }

        public void Add(SensorInfo si, bool replace)
        {
            SensorInfo known = Find(si.Serial);
            if (known != null && !replace)
                return;
            table.Remove(known);
            table.Add(si);
        }

        public void SaveTable()
        {
            Store.Save(FILE, table);
        }
    }
}
