/*
 * Runs a TCP text command server and two binary streaming servers over one shared TPM device
 * object. The constructor starts three background listener threads. One accepts command
 * connections and gives each its own ServerConnection thread; the other two only register
 * streaming clients in clients_emg and clients_acc under clients_syncroot. Each command connection
 * gets an SdkConfigParams entry in configs, and the first entry is the master: only it may change
 * trigger settings or START and STOP acquisition. START runs ServerDataProvider on a new thread,
 * which polls the device, scales and interleaves 16 high-rate and 48 low-rate channels into float
 * arrays and writes them to every registered streaming client until the run is stopped.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using System.Diagnostics;

using TPMSupport;
using DF;
using NationalInstruments.Analysis.Dsp.Filters;

namespace TPMControlUtility
{
    /// <summary>
    /// Creating an instance starts listening at once, on the three ports read from
    /// WSSettingsManager settings when each listener thread begins.
    /// </summary>
    public class TrignoSdkServer
    {

        /// <summary>
        /// Public and not set in this class; ServerConnection concatenates it into the welcome
        /// banner, where a null value prints as nothing.
        /// </summary>
        public string version;

        /// <summary>
        /// Reported by the VERSION? command as MAJOR.MINOR, e.g. "2.0", separately from the version
        /// string in the banner.
        /// </summary>
        private const int VERSION_MAJOR = 2;
        private const int VERSION_MINOR = 0;

        /// <summary>
        /// Separates individual commands inside one received block; ServerConnection splits on it
        /// and drops empty entries.
        /// </summary>
        private const String LINE_TERMINATOR = "\r\n";
        /// <summary>
        /// A blank line ends a command block: ServerConnection waits until the accumulated text
        /// ends with it before parsing, and the welcome line, every reply and the STOPPED notice
        /// are followed by it.
        /// </summary>
        private const String COMMAND_TERMINATOR = "\r\n\r\n";

        /// <summary>
        /// ACK means success. NAK means the command or its arguments were not recognised. ERR means
        /// the command was understood, but the connection's state (running, not master) or a
        /// missing argument prevents it.
        /// </summary>
        private const String COMMAND_ACK = "OK";
        private const String COMMAND_NAK = "INVALID COMMAND";
        private const String COMMAND_ERR = "CANNOT COMPLETE";  //Command accepted but could not be executed

        /// <summary>
        /// 16 sensor slots times 4 channels: index i*4 is slot i's high-rate channel and i*4+1 to
        /// i*4+3 are its three low-rate channels, as ServerDataProvider splits them.
        /// </summary>
        private const int CHANNEL_COUNT = 64;


        /// <summary>
        /// One low-pass filter per sensor slot, passed to UpsampleEMG for that slot's high-rate
        /// channel; the filters keep state across calls and are reset at the start of each
        /// upsampled acquisition.
        /// </summary>
        private IirFilterBase[] filterUpsample;


	    /// <summary>
	    /// All open command connections in connect order; the list is also its own lock object.
	    /// Index 0 is the master, as set by UpdateMasterUser.
	    /// </summary>
	    public List<SdkConfigParams> configs = new List<SdkConfigParams>();

        private List<TcpClient> clients_emg = new List<TcpClient>(); //List of connected EMG clients (i.e. user that want real time EMG data)
        private List<TcpClient> clients_acc = new List<TcpClient>(); //List of connected ACC clients (i.e. user that want real time ACC data)
        /// <summary>
        /// Held while streaming clients are added and while ServerDataProvider writes to and prunes
        /// both lists, so an accept cannot change a list mid-iteration.
        /// </summary>
        private Object clients_syncroot = new Object(); //Synchronization object, used to synchronize acces to interator (i.e. clients_emg and clients_acc)

        /// <summary>
        /// Device object shared by every thread; ServerDataProvider locks on it around configuring,
        /// starting and stopping acquisition.
        /// </summary>
        private TPMSupport.TPM m_tpm;


        /// <summary>
        /// Global to the server, not per connection: any client that is not streaming can switch
        /// it, and it decides whether ServerDataProvider resets and applies filterUpsample.
        /// </summary>
        private bool upsampling = true;



        /// <summary>
        /// Builds the 16 per-slot filters, keeps the device reference and starts the three listener
        /// threads. These are background threads, so they do not keep the process alive on exit.
        /// </summary>
        public TrignoSdkServer(TPM tpm)
        {

            filterUpsample = new ButterworthLowpassFilter[16];
            for (int i = 0; i < 16; i++)
            {
                // Every slot gets the same settings, so each slot's filter behaves alike but
                // carries its own history.
                filterUpsample[i] = new ButterworthLowpassFilter(4, 2000, 950);
            }

            //Init tpm that is shared between thread
            m_tpm = tpm;

            //Init Threads
            Thread thread_server_command = new Thread(new ThreadStart(Server));
            thread_server_command.IsBackground = true;
            thread_server_command.Start();

            Thread thread_server_emg = new Thread(new ThreadStart(DataServerEmg));
            thread_server_emg.IsBackground = true;
            thread_server_emg.Start();

            Thread thread_server_acc = new Thread(new ThreadStart(DataServerAcc));
            thread_server_acc.IsBackground = true;
            thread_server_acc.Start();
        }


        /// <summary>
        /// Accepts command connections forever on the CommandPort setting. Any exception, such as
        /// the port being in use, ends this thread; no further command clients are accepted, but
        /// existing connections keep running.
        /// </summary>
        private void Server()
        {

            try
            {

                TcpListener server = new TcpListener(TPMSupport.WSSettingsManager.Get().Settings.CommandPort);
                server.Start();

                while (true)
                {

                    TcpClient con = server.AcceptTcpClient();
                    // Each connection gets a dedicated thread because ServerConnection blocks on
                    // reads until the client leaves.
                    Thread thread = new Thread(new ParameterizedThreadStart(ServerConnection));
                    thread.IsBackground = true;

                    thread.Start(con);

                }

            }          
            catch (Exception e)
            {
                Trace.WriteLine("Caught Exception: {0}", e.ToString());
            }

        }

        /// <summary>
        /// Accepts high-rate data clients on HFDataPort. Clients are only registered here and
        /// nothing is read from them; they receive data only while an acquisition started by the
        /// master is running.
        /// </summary>
        private void DataServerEmg()
        {
            try
            {
                TcpListener tcpServerEMG = new TcpListener(TPMSupport.WSSettingsManager.Get().Settings.HFDataPort);
                tcpServerEMG.Start();
                while (true)
                {
                    //Wait for client connection
                    TcpClient client = tcpServerEMG.AcceptTcpClient();

                    //Add new client to list (i.e. client_emg) that is used during calculate HF data and send it in another thread
                    lock (clients_syncroot)
                    {
                        clients_emg.Add(client);
                    }
                }

            }
            catch (Exception e)
            {
                Trace.WriteLine("Caught Exception: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Works like DataServerEmg, but for low-rate clients on LFDataPort; both lists share
        /// clients_syncroot.
        /// </summary>
        private void DataServerAcc()
        {
            try
            {
                TcpListener tcpServerAcc = new TcpListener(TPMSupport.WSSettingsManager.Get().Settings.LFDataPort);
                tcpServerAcc.Start();
                while (true)
                {
                    //Wait for client connection
                    TcpClient client = tcpServerAcc.AcceptTcpClient();

                    //Add new client to list (i.e. client_acc) that is used during calculate LF data and send it in another thread
                    lock (clients_syncroot)
                    {
                        clients_acc.Add(client);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Caught Exception: {0}", e.ToString());
            }
        }


        /// <summary>
        /// Registers the client's SdkConfigParams and sends the banner. It then accumulates bytes
        /// until a block ends with a blank line, and answers each line of that block in order. It
        /// returns when the peer closes, a read fails, a reply cannot be written or QUIT is
        /// processed. Cleanup stops this connection's acquisition thread if it owns one, then
        /// reassigns the master.
        /// </summary>
        private void ServerConnection(Object param)
        {
            TcpClient client = (TcpClient)param;
            // Disables Nagle's algorithm so short replies go out immediately instead of waiting to
            // be batched.
            client.NoDelay = true;

            //Add new user configuration
            SdkConfigParams config = new SdkConfigParams();
            // The socket is kept in the config so ServerDataProvider can send STOPPED on this
            // connection when the device reports an error.
            config.commClient = client;
            // The add and the master update happen under one lock, so GetMasterConfig never sees
            // the new list before the firstUser flags are recomputed.
            lock (configs)
            {
                configs.Add(config);

                //update first user
                UpdateMasterUser();
            }

            //get communication stream
            NetworkStream stream = client.GetStream();

            //send welcome messages
            byte[] messageBuf = Encoding.ASCII.GetBytes("Evrelix TPM System Digital Protocol Version " + version + COMMAND_TERMINATOR);
            stream.Write(messageBuf, 0, messageBuf.Length);

            byte[] recBuffer = new byte[2048];
            int   recBytes = 0;

            bool quit = false;
            while (!quit)
            {

                int bytesRead = 0;
                // When data is queued, read as much as fits in the buffer; otherwise block on a
                // one-byte read so the thread waits for the client without spinning.
                if (client.Available > 0)
                    bytesRead = stream.Read(recBuffer, recBytes, Math.Min(recBuffer.Length - recBytes, client.Available));
                else
                {
                    // A failed read, e.g. on a reset connection, leaves bytesRead at 0, which ends
                    // the loop below.
                    try
                    {
                        bytesRead = stream.Read(recBuffer, recBytes, 1);
                    }
                    catch { }
                }
                // Zero bytes means the peer closed or the read failed; whatever is buffered is
                // still checked once for a complete block before the loop exits.
                if (bytesRead == 0)
                    quit = true;
                recBytes += bytesRead;

                
                // The whole buffer is decoded on each pass, so a terminator split across reads is
                // still detected.
                String recCommands = Encoding.ASCII.GetString(recBuffer, 0, recBytes);
                
                //message is finished
                if (recCommands.EndsWith(COMMAND_TERMINATOR))
                {

                    //clear recieve buffer
                    recBuffer = new byte[2048];
                    recBytes = 0;


                    // Example: "START\r\n\r\n" gives the single entry "START", while "TRIGGER
                    // START ON\r\nSTART\r\n\r\n" gives two commands handled in that order.
                    string[] commands = recCommands.Split(new string[] { LINE_TERMINATOR }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string c in commands)
                    {

                        // Each reply is written before the next command is handled, so replies
                        // arrive in command order; PAIR also writes an extra progress line from
                        // inside ProcessCommandMessage.
                        String reply = ProcessCommandMessage(stream, config, c.Trim(), out quit);
                        System.Diagnostics.Trace.WriteLine("Request: " + c.Trim() + " give Reply: " + reply);
                        messageBuf = Encoding.ASCII.GetBytes(reply + COMMAND_TERMINATOR);

                        try
                        {
                            stream.Write(messageBuf, 0, messageBuf.Length);
                        }
                        catch
                        {
                            quit = true;
                        }
                        // After QUIT or a failed write, the rest of the block is not handled and
                        // those commands get no reply.
                        if (quit)
                            break;

                        
                    }

                }

            }

            
            //cleanup
            if (config.running)
            {
                // An acquisition thread started by this connection polls this config's running
                // flag, so clearing it and joining waits for the device to stop before the socket
                // closes.
                config.running = false;
                config.sendDataThread.Join();
            }
            client.Close();
            // Removing the entry under the lock and recomputing the master hands control to the
            // next connection in line, e.g. with A then B connected, A leaving makes B master.
            lock (configs)
            {
                configs.Remove(config);
                UpdateMasterUser();
            }

        }

        //the first to connect or the first user is responsible to make all the command. The rest can only sit and listen.
        private void UpdateMasterUser()
        {
            // Callers hold the configs lock. Every flag is cleared and then index 0 is marked, so
            // exactly one connection is master whenever any exist.
            foreach (SdkConfigParams c in configs)
            {
                c.firstUser = false;
            }
            if (configs.Count > 0)
                configs[0].firstUser = true;
        }

        /// <summary>
        /// Returns the connection flagged firstUser, or null when no connections are registered.
        /// </summary>
        private SdkConfigParams GetMasterConfig()
        {
            lock (configs)
            {
                foreach (SdkConfigParams c in configs)
                {
                    if (c.firstUser)
                        return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Dispatches one trimmed command line by case-sensitive prefix and returns the reply
        /// without a terminator; quit is set only by QUIT. Matching uses StartsWith, so extra text
        /// after an argument-less keyword is ignored, e.g. "VERSION? X" still returns the version.
        /// </summary>
        private string ProcessCommandMessage(NetworkStream io, SdkConfigParams config, string message, out bool quit)
        {
            quit = false;


            if (message.StartsWith("TRIGGER?"))
            {

                // Refused while this connection is streaming; otherwise it reports the master's
                // trigger settings rather than this connection's own.
                if (config.running)
                    return COMMAND_ERR;

                SdkConfigParams mConfig = GetMasterConfig();
                return "START " + (mConfig.triggerStartIn ? "ON" : "OFF") + " STOP " + (mConfig.triggerStopIn ? "ON" : "OFF");
            }
            else if (message.StartsWith("VERSION?"))
            {
                return VERSION_MAJOR + "." + VERSION_MINOR;
            }
            else if (message.StartsWith("SENSOR"))  //Sub-group of commands that require a sensor identifier (i.e slot number)
            {
                
                // Expected form is SENSOR <1-16> <QUERY> [args]; the slot number is 1-based on the
                // wire and is converted to a 0-based index.
                string[] param = message.Split(' ');
                int slot;
                if (param.Length < 3 || !Int32.TryParse(param[1], out slot))
                    return COMMAND_NAK;
                slot -= 1;

                // Example: SENSOR 17 gives slot 16 and SENSOR 0 gives -1, and both are rejected.
                if (slot < 0 || slot > 15)
                    return "INVALID SENSOR NUMBER.";
                // A slot whose ID and firmware are both zero counts as unpaired; only PAIR and
                // PAIRED? are allowed on it.
                if (m_tpm.sensors[slot].sensorID == 0 && m_tpm.sensors[slot].sensorFw == 0 && param[2] != "PAIR" && param[2] != "PAIRED?")
                    return "INVALID SENSOR NUMBER. INFORMATION ONLY AVAILABLE FOR SENSORS THAT ARE CURRENTLY PAIRED";

                switch (param[2])
                {
                    case "FIRMWARE?":
                        UInt16 fw = m_tpm.sensorInfo[slot].Firmware;
                        // High byte and low byte are written as two-digit lowercase hex, e.g.
                        // 0x0A1F becomes "0a-1f".
                        return String.Format("{0:x2}-{1:x2}", (fw >> 8), (fw & 0xff));
                    case "PAIRED?":
                        if (m_tpm.sensors[slot].sensorID == 0 && m_tpm.sensors[slot].sensorFw == 0)
                            return "NO";
                        else
                            return "YES";
                    case "PAIR":
                        // Sent ahead of the final reply because PairSensor blocks in a modal
                        // dialog until pairing finishes, so the client gets two lines for one
                        // command.
                        io.Write(Encoding.ASCII.GetBytes("PAIR INITIATED, PRESS AND HOLD SENSOR BUTTON TO COMPLETE PAIR" + COMMAND_TERMINATOR), 0, Encoding.ASCII.GetBytes("PAIR INITIATED, PRESS AND HOLD SENSOR BUTTON TO COMPLETE PAIR" + COMMAND_TERMINATOR).Length);
                        PairSensor(slot);
                        return "SENSOR " + (slot + 1) + " PAIR COMPLETE";
                    case "CHANNELCOUNT?":
                        // The IMU reports 10 channels, matching the CHANNEL range 1-10 allowed for
                        // it below; mini load cell reports 1, mini gonio 2, every other type 4.
                        if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IMU)
                            return "10";
                        else if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_LOAD_CELL)
                            return "1";
                        else if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_GONIO)
                            return "2";
                        else
                            return "4";
                    case "TYPE?":
                        // Types 0-25 map to the letters A-Z by ASCII ('A' is 65). Types 26 and
                        // above get an A prefix, e.g. type 26 gives "AA" and 27 gives "AB".
                        if(m_tpm.sensorInfo[slot].Type<26)
                            return ((char)(m_tpm.sensorInfo[slot].Type + 65)).ToString();
                        else
                            return "A" + (char)(m_tpm.sensorInfo[slot].Type + 39);
                    case "SERIAL?":
                        // The serial is zero-padded to four digits, e.g. 42 becomes SID-0042.
                        return string.Format("SID-{0:0000}", m_tpm.sensorInfo[slot].Serial);
                    case "SETMODE":
                        int mode;
                        // Mode is given as 1-4 and held as 0-3; a missing or non-numeric mode gets
                        // NAK.
                        if (param.Length < 4 || !Int32.TryParse(param[3], out mode))
                            return COMMAND_NAK;
                        mode -= 1;
                        string modeNote = "";
                        // Only requested modes 3 and 4 are remapped. Two-mode types fold them onto
                        // 1 and 2, e.g. mode 4 becomes index 1 and is replied as MODE 2 with a
                        // note. The trigger type is forced to mode 1. The other listed types and
                        // all unlisted types keep the value.
                        if(mode > 1)
                        {
                            switch (m_tpm.sensorInfo[slot].Type)
                            {
                                case (int)SensorType.TRIGNO_IM:
                                case (int)SensorType.TRIGNO_FSR:
                                case (int)SensorType.TRIGNO_MINI_LOAD_CELL:
                                case (int)SensorType.TRIGNO_MINI_GONIO:
                                    break;
                                case (int)SensorType.TRIGNO:
                                case (int)SensorType.TRIGNO_MINI_GEN:
                                case (int)SensorType.TRIGNO_MINI_EEG:
                                case (int)SensorType.TRIGNO_EKG:
                                case (int)SensorType.TRIGNO_MINI_HEAD:
                                    mode -= 2;
                                    modeNote = " (Sensor only supports 2 modes)";
                                    break;
                                case (int)SensorType.TRIGNO_TRIGGER:
                                    mode = 0;
                                    modeNote = "Sensor does not have configurable mode";
                                    break;
                            }
                        }
                        // Catches requests outside 1-4 after remapping, e.g. SETMODE 5 on a
                        // four-mode sensor, or 0 on any sensor.
                        if (mode > 3 || mode < 0)
                            return "INVALID MODE (MUST BE MODE 1-4)";

                        // Monitor mode is stopped around the pin change and restarted after the
                        // settings are saved.
                        m_tpm.StopMonitorMode();

                        bool pin1On = false;
                        bool pin2On = false;
                        // The two pin bits encode the mode: pin1 is worth 1 and pin2 worth 2.
                        // GetSensorGain decodes the same encoding into conf.
                        switch(mode)
                        {
                            case 0: 
                                pin1On = false; 
                                pin2On = false;
                                break;
                            case 1: 
                                pin1On = true; 
                                pin2On = false;
                                break;
                            case 2: 
                                pin1On = false; 
                                pin2On = true;
                                break;
                            case 3: 
                                pin1On = true; 
                                pin2On = true;
                                break;
                        }
                        UInt16 pin1 = 0;
                        UInt16 pin2 = 0;
                        // Builds a mask with only bit slot set when that pin is on: the bit is
                        // placed when i reaches slot and is then shifted once for each remaining i
                        // above 0. Example for slot 2: it is set at i=2 and shifted at i=2 and
                        // i=1, ending as 0b100.
                        for (int i = 15; i >= 0; --i)
                        {
                            if(i == slot)
                            {
                                if (pin1On)
                                    pin1 |= 1;
                                else
                                    pin1 |= 0;

                                if (pin2On)
                                    pin2 |= 1;
                                else
                                    pin2 |= 0;
                            }
                            if (i > 0)
                            {
                                pin1 <<= 1;
                                pin2 <<= 1;
                            }
                        }
                        WSSettings userSettings = WSSettingsManager.Get().Settings;
                        // Keeps every other slot's saved bits and replaces only this slot's, e.g.
                        // saved 0b0101 with slot 2 turned off gives 0b0001.
                        pin1 |= (UInt16)(userSettings.DGMDigPin1 & ~(1 << slot));
                        pin2 |= (UInt16)(userSettings.DGMDigPin2 & ~(1 << slot));
                        m_tpm.SetDigitalIOPins(pin1, pin2);
                        userSettings.DGMDigPin1 = pin1;
                        userSettings.DGMDigPin2 = pin2;
                        // Persisting the new pin words keeps GetSensorGain, which reads them from
                        // settings, in step with the hardware.
                        WSSettingsManager.Get().SaveSettings(true);
                        m_tpm.StartMonitorMode();


                        return "Sensor " + (slot + 1) + " set to MODE " + (mode + 1) + modeNote; 
                    case "MODE?":
                        // The reply text depends on the sensor type. For the table-driven types,
                        // the digital IO value read from the device is expected as 0-3, and any
                        // other value gives an empty reply.
                        byte digPin = m_tpm.sensors[slot].digitalIO;
                        if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IM)
                        {
                            switch (digPin)
                            {
                                case 0: return "MODE 1 (ACC 1.5g)";
                                case 1: return "MODE 2 (ACC 4g)";
                                case 2: return "MODE 3 (ACC 6g)";
                                case 3: return "MODE 4 (ACC 9g)";
                                default: return "";
                            }
                        }
                        else if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_LOAD_CELL)
                        {
                            switch (digPin)
                            {
                                case 0: return "Gain = 150 V/V, Bandwidth = 20-450Hz";
                                case 1: return "Gain = 150 V/V, Bandwidth = 10-850Hz";
                                case 2: return "Gain = 300 V/V, Bandwidth = 20-450Hz";
                                case 3: return "Gain = 300 V/V, Bandwidth = 10-850Hz";
                                default: return "";
                            }
                        }
                        else if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IMU)
                        {
                            return "MODE " + (digPin + 1);
                        }
                        else if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_FSR ||
                                 m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_LOAD_CELL ||
                                 m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_GONIO ||
                                 m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_HEAD ||
                                 m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_EMG)
                        {
                            return "MODE " + (digPin + 1);
                        }
                        else
                        {
                            // The remaining types have two modes: odd values report the 6g mode
                            // and even values the 1.5g mode, so a pin2 bit left from four-mode
                            // settings does not change the answer.
                            switch (digPin)
                            {
                                case 0:
                                case 2:
                                    return "MODE 1 (ACC 1.5g)";
                                case 1:
                                case 3:
                                    return "MODE 2 (ACC 6g)";
                                default:
                                    return "";
                            }
                        }
                    case "CHANNEL":
                        int chan;
                        if (param.Length < 4 || !Int32.TryParse(param[3], out chan))
                            return COMMAND_NAK;
                        // Channel is 1-based on the wire. After conversion, load cell and trigger
                        // types allow 1-2, other non-IMU types 1-4, and the IMU 1-10.
                        chan -= 1;

                        if (chan > 1 && 
                            (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_LOAD_CELL
                            || m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_TRIGGER))
                            return "INVALID CHANNEL NUMBER";
                        else if(chan > 3 && m_tpm.sensorInfo[slot].Type != (int)TPMSupport.SensorType.TRIGNO_IMU)
                            return "INVALID CHANNEL NUMBER";
                        else if(chan > 9 || chan < 0)
                            return "INVALID CHANNEL NUMBER";

                        // A channel query needs a fifth word, GAIN? or UNITS?; without it the
                        // reply is ERR rather than NAK.
                        if (param.Length < 5)
                            return COMMAND_ERR;

                        switch (param[4])
                        {
                            // Gain depends on the mode bits saved in settings for this slot, not
                            // on the value read back from the sensor.
                            case "GAIN?": return GetSensorGain(slot, m_tpm.sensorInfo[slot].Type, chan).ToString();
                            case "UNITS?":
                                // Channel 1 (index 0) is in volts. Channels 2-4 are G for the
                                // listed types and volts otherwise. IMU channels 5-7 are
                                // degrees/second and 8-10 are tesla.
                                switch (chan)
                                {
                                    case 0:
                                        return "Volts";
                                    case 1:
                                        if(m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_GEN ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_EEG ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IM ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_EKG ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_LOAD_CELL ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_POLY ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IMU)
                                            return "G";
                                        else
                                            return "Volts";
                                    case 2:
                                        if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_GEN ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_EEG ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IM ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_EKG ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_LOAD_CELL ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_POLY ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IMU)
                                            return "G";
                                        else
                                            return "Volts";
                                    case 3:
                                        if (m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_GEN ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_EEG ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IM ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_EKG ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_LOAD_CELL ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_MINI_POLY ||
                                           m_tpm.sensorInfo[slot].Type == (int)TPMSupport.SensorType.TRIGNO_IMU)
                                            return "G";
                                        else
                                            return "Volts";
                                    case 4:
                                    case 5:
                                    case 6:
                                        return "degrees/second";
                                    case 7:
                                    case 8:
                                    case 9:
                                        return "tesla"; 
                                }
                                return COMMAND_ERR;

                            default:
                                return COMMAND_ERR;
                        }

                    default:
                        return COMMAND_ERR;
                }
            }
            else if (message.StartsWith("BASE FIRMWARE?"))
            {
                WSSettings userSettings = WSSettingsManager.Get().Settings;
                StringWriter sw = new StringWriter();
                // Six firmware bytes are printed as pairs in the order 0-1, 4-5, 2-3 under the MA,
                // BE and DS labels. WriteLine appends a newline, so the reply ends with that
                // newline and then the block terminator.
                sw.WriteLine("Firmware: MA{0:x2}{1:x2}-BE{2:x2}{3:x2}-DS{4:x2}{5:x2}", userSettings.FirmwareVersion[0], userSettings.FirmwareVersion[1], userSettings.FirmwareVersion[4],
                                                                                     userSettings.FirmwareVersion[5], userSettings.FirmwareVersion[2], userSettings.FirmwareVersion[3]);
                return sw.ToString();
            }
            else if (message.StartsWith("BASE SERIAL?"))
            {
                WSSettings userSettings = WSSettingsManager.Get().Settings;
                StringWriter sw = new StringWriter();
                // The first three SerialAddress bytes become uppercase hex with leading zeros
                // removed, e.g. 00 12 AB gives "12AB".
                byte[] serials = new byte[3];
                serials[0] = userSettings.SerialAddress[0];
                serials[1] = userSettings.SerialAddress[1];
                serials[2] = userSettings.SerialAddress[2];
                string serialString = ByteArrayToString(serials);
                serialString = serialString.TrimStart(new char[] { '0' });
                sw.WriteLine("TPMID: {0:0000}", serialString);
                return sw.ToString();
            }

            else if (message.StartsWith("TRIGGER "))
            {

                // Trigger settings can be changed only by the master and not while it is
                // streaming; they take effect at the next START, when ServerDataProvider passes
                // them to the device.
                if (config.running)
                    return COMMAND_ERR;
                if (!config.firstUser)
                    return COMMAND_ERR;

                string[] param = message.Split(' ');
                // Expected form is TRIGGER START|STOP ON|OFF; any other word count or value gets
                // NAK.
                if (param.Length != 3)
                {
                    return COMMAND_NAK;
                }
                if (param[1].Equals("START"))
                {
                    if (param[2].Equals("ON"))
                        config.triggerStartIn = true;
                    else if (param[2].Equals("OFF"))
                        config.triggerStartIn = false;
                    else
                        return COMMAND_NAK;
                }
                else if (param[1].Equals("STOP"))
                {
                    if (param[2].Equals("ON"))
                        config.triggerStopIn = true;
                    else if (param[2].Equals("OFF"))
                        config.triggerStopIn = false;
                    else
                        return COMMAND_NAK;
                }
                else
                {
                    return COMMAND_NAK;
                }
                return COMMAND_ACK;

            }

            else if (message.StartsWith("UPSAMPLING?"))
            {
                if (upsampling)
                    return "UPSAMPLING ON";
                else
                    return "UPSAMPLING OFF";
            }
            else if (message.StartsWith("UPSAMPLE "))
            {

                // Blocked only while this connection streams; the flag is shared, so the change
                // applies to the next acquisition started by the master.
                if (config.running)
                    return COMMAND_ERR;

                string[] param = message.Split(' ');

                // Tested with Contains, so "UPSAMPLE ON" enables and "UPSAMPLE OFF" disables;
                // anything with neither word gets ERR.
                if (param[1].Contains("ON"))
                {
                    upsampling = true;
                }
                else if (param[1].Contains("OFF"))
                {
                    upsampling = false;
                }
                else
                {
                    return COMMAND_ERR;
                }

                return COMMAND_ACK;
            }

            else if (message.StartsWith("RATE?"))
            {
                // Both RATE forms only return this notice and change nothing.
                return "THIS COMMAND HAS BEEN DEPRECATED.  PLEASE USE UPSAMPLING COMMAND";
            }
            else if (message.StartsWith("RATE "))
            {

                return "THIS COMMAND HAS BEEN DEPRECATED.  PLEASE USE UPSAMPLING COMMAND";

            }

            else if (message.StartsWith("START"))
            {
                // Only the master can start, and only once until it sends STOP.
                if (config.running)
                    return COMMAND_ERR;
                if (!config.firstUser)
                    return COMMAND_ERR;


                // running is set before the thread starts, so the loop in ServerDataProvider,
                // which tests this config's flag, does not exit at once.
                config.sendDataThread = new Thread(new ThreadStart(this.ServerDataProvider));
                config.sendDataThread.IsBackground = true;
                config.running = true;
                config.sendDataThread.Start();

                return COMMAND_ACK;
            }
            else if (message.StartsWith("STOP"))
            {
                if (!config.running)
                    return COMMAND_ERR;
                if (!config.firstUser)
                    return COMMAND_ERR;

                // Clearing running ends the data loop after its current pass; Join waits until the
                // device has been stopped.
                config.running = false;
                config.sendDataThread.Join();
                config.sendDataThread = null;

                return COMMAND_ACK;
            }
            else if (message.StartsWith("QUIT"))
            {

                // QUIT from any connection first stops that connection's own acquisition, then
                // sets quit so ServerConnection closes the socket after sending BYE.
                if (config.running)
                {
                    config.running = false;
                    config.sendDataThread.Join();
                    config.sendDataThread = null;
                }

                quit = true;
                return "BYE";
            }




            // A line that matches no prefix, including a whitespace-only line, gets NAK.
            return COMMAND_NAK;
        }



        /// <summary>
        /// Decodes this slot's saved mode bits into conf (pin1 bit = 1, pin2 bit = 2) and asks a
        /// sensor-model object for the channel gain. Unknown types return 1, so scaling leaves
        /// their values unchanged.
        /// </summary>
        public float GetSensorGain(int senSlot, int senType, int chan)
        {
            bool pin1On = false;
            bool pin2On = false;
            WSSettings userSettings = WSSettingsManager.Get().Settings;

            UInt16 pin1 = userSettings.DGMDigPin1;
            UInt16 pin2 = userSettings.DGMDigPin2;

            // Shifts right until the slot's bit is in position 0. Example: slot 3 with DGMDigPin1
            // = 0b1000 and DGMDigPin2 = 0 gives pin1On true, pin2On false, conf 1. A slot above 15
            // ends with bit 15's values.
            for (int i = 0; i < 16; ++i)
            {
                pin1On = ((pin1 & 1) == 1);
                pin2On = ((pin2 & 1) == 1);
                if (i == senSlot)
                    break;
                pin1 >>= 1;
                pin2 >>= 1;
            }

            SensorBase sensor;
            int conf = (pin1On ? 1 : 0) + (pin2On ? 2 : 0);
            
            switch (senType)
            {
                
                case (int)SensorType.TRIGNO_EKG: sensor = new SensorTrignoEKG();                    return sensor.GetGain(conf, chan);

                // TRIGNO and TRIGNO_IM share SensorTrigno and differ only in the third GetGain
                // argument.
                case (int)SensorType.TRIGNO: sensor = new SensorTrigno();                           return sensor.GetGain(conf, chan, 0);
                case (int)SensorType.TRIGNO_MINI_GEN:    
                case (int)SensorType.TRIGNO_MINI_HEAD:

                case (int)SensorType.TRIGNO_MINI_EEG:    
                case (int)SensorType.TRIGNO_MINI_POLY:   sensor = new SensorTrignoMiniHead();       return sensor.GetGain(conf, chan);


                case (int)SensorType.TRIGNO_IM:          sensor = new SensorTrigno();               return sensor.GetGain(conf, chan, 3);
                case (int)SensorType.TRIGNO_FSR:         sensor = new SensorTrignoQuadFSR();        return sensor.GetGain(conf, chan);

                case (int)SensorType.TRIGNO_MINI_LOAD_CELL:sensor = new SensorTrignoLoadCell();     return sensor.GetGain(conf, chan);

                case (int)SensorType.TRIGNO_MINI_GONIO:  sensor = new SensorTrignoGoni();           return sensor.GetGain(conf, chan);
               
                case (int)SensorType.TRIGNO_MINI_EMG:    sensor = new SensorTrignoDsub();           return sensor.GetGain(conf, chan);
                case (int)SensorType.TRIGNO_IMU:         sensor = new SensorTrignoIMU();            return sensor.GetGain(conf, chan);
                case (int)SensorType.TRIGNO_LOAD_CELL:   sensor = new SensorTrignoDR();             return sensor.GetGain(conf, chan);

                case (int)SensorType.TRIGNO_TRIGGER:     sensor = new SensorTrignoTrigger();        return sensor.GetGain(conf, chan);


                default: return 1;
            }
        }

        /// <summary>
        /// Uses the same bit decoding as GetSensorGain. Only three types have an offset; every
        /// other type gets 0, which adds nothing before the gain division.
        /// </summary>
        public float GetSensorOffset(int senSlot, int senType, int chan)
        {
            bool pin1On = false;
            bool pin2On = false;
            WSSettings userSettings = WSSettingsManager.Get().Settings;

            UInt16 pin1 = userSettings.DGMDigPin1;
            UInt16 pin2 = userSettings.DGMDigPin2;

            for (int i = 0; i < 16; ++i)
            {
                pin1On = ((pin1 & 1) == 1);
                pin2On = ((pin2 & 1) == 1);
                if (i == senSlot)
                    break;
                pin1 >>= 1;
                pin2 >>= 1;
            }

            SensorBase sensor;
            int conf = (pin1On ? 1 : 0) + (pin2On ? 2 : 0);

            switch (senType)
            {
                case (int)SensorType.TRIGNO_MINI_EMG: sensor = new SensorTrignoDsub(); return sensor.GetOffset(conf, chan);


                case (int)SensorType.TRIGNO_FSR: sensor = new SensorTrignoQuadFSR(); return sensor.GetOffset(conf, chan);

                case (int)SensorType.TRIGNO_TRIGGER: sensor = new SensorTrignoTrigger(); return sensor.GetOffset(conf, chan);

                default: return 0;
            }
        }

        /// <summary>
        /// Pairs a sensor into 0-based slot n. Monitor mode is stopped for the duration and
        /// restarted whether or not pairing succeeded. The modal PairingWait dialog blocks this
        /// command thread until it closes and supplies the type, serial and firmware.
        /// </summary>
        public void PairSensor(int n)
        {
            SensorInfo si;
            SensorInfo knownInfo = null;
            SmartCache sc = new SmartCache();

            m_tpm.StopMonitorMode();
            // n is made 1-based here and every use below subtracts 1 again, so the slot used is
            // the one passed in.
            n++;
            PairingWait pairing_window = new PairingWait();

            pairing_window.tpm = m_tpm;
            pairing_window.sensorNumber = (byte)(n - 1);
            pairing_window.ShowDialog();

            // Everything below runs only when the dialog returns a type other than this value;
            // otherwise the slot is left as it was.
            if (pairing_window.sensorType != 31)
            {
                // A serial already stored in any slot is cleared there and that slot is written
                // back to flash, so one physical sensor ends up only in the newly paired slot; its
                // stored info is reused.
                for (int i = 0; i < m_tpm.sensorInfo.Length; ++i)
                {
                    if (m_tpm.sensorInfo[i].Serial == pairing_window.id)
                    {
                        knownInfo = m_tpm.sensorInfo[i];
                        m_tpm.sensorInfo[i] = new SensorInfo();
                        m_tpm.WriteFlashSensorData(i);
                    }
                }
                // Falls back to the SmartCache table when no slot held the serial.
                if (knownInfo == null)
                    knownInfo = sc.Find(pairing_window.id);
                if (knownInfo != null)
                {
                    m_tpm.sensorInfo[n - 1] = knownInfo;
                }

                si = m_tpm.GetSensorInfo(n - 1);
                // Type and serial come from the dialog only for a sensor that neither the slots
                // nor the cache knew. Firmware and type are then set from the dialog whether or
                // not the sensor was known.
                if (knownInfo == null)
                {
                    si.Type = pairing_window.sensorType;
                    si.Serial = pairing_window.id;
                }
                si.Firmware = pairing_window.fw;
                si.Type = pairing_window.sensorType;
                // The cache is updated and saved so a later pairing of the same serial can find
                // it.
                sc.Add(si, true);
                sc.SaveTable();

                this.m_tpm.sensorInfo[n - 1] = si;
                m_tpm.UpdateGainAndOffset(n - 1, si);

                WSSettings userSettings = WSSettingsManager.Get().Settings;

                // Gains and offsets for the high-rate channel (0) and the three low-rate channels
                // are stored per slot in settings, where ServerDataProvider reads them to scale
                // samples. They are computed from the slot's current saved mode bits.
                userSettings.HFChannelGain[n - 1]     = GetSensorGain(n - 1, si.Type, 0);
                userSettings.LFChannel1Gain[n - 1]    = GetSensorGain(n - 1, si.Type, 1);
                userSettings.LFChannel2Gain[n - 1]    = GetSensorGain(n - 1, si.Type, 2);
                userSettings.LFChannel3Gain[n - 1]    = GetSensorGain(n - 1, si.Type, 3);

                userSettings.HFChannelOffsets[n - 1]      = GetSensorOffset(n - 1, si.Type, 0);
                userSettings.LFChannel1Offsets[n - 1]     = GetSensorOffset(n - 1, si.Type, 1);
                userSettings.LFChannel2Offsets[n - 1]     = GetSensorOffset(n - 1, si.Type, 2);
                userSettings.LFChannel3Offsets[n - 1]     = GetSensorOffset(n - 1, si.Type, 3);

                // Writes the new slot info to flash after the settings arrays are updated.
                m_tpm.WriteFlashSensorData(n - 1);
            }
            m_tpm.StartMonitorMode();
        }

		public static string ByteArrayToString(byte[] ba)
		{
			// BitConverter gives "0A-1B"; removing the dashes gives "0A1B".
			return BitConverter.ToString(ba).Replace("-", "");
		}




        /// <summary>
        /// Runs on its own thread for each START. It binds to the connection that is master when it
        /// begins and configures the device for all 64 channels with that connection's trigger
        /// settings. It then repeats: fetch frames, scale and interleave, send to the streaming
        /// clients. When that connection's running flag is cleared, it stops the device.
        /// </summary>
        private void ServerDataProvider()
        {
            SdkConfigParams mConfig = GetMasterConfig();

            bool[] enabled = new bool[CHANNEL_COUNT];
            for (int i = 0; i < CHANNEL_COUNT; ++i)
                enabled[i] = true;
            // Configuring, flagging and starting happen under the device lock, which the Stop at
            // the end of this method also takes.
            lock (m_tpm)
            {
                m_tpm.Config(CHANNEL_COUNT, enabled, mConfig.triggerStartIn, mConfig.triggerStopIn, false, 0, false);
                m_tpm.Sdk = true;
                m_tpm.Start();
            }

            // The filters keep history between calls, so resetting them keeps samples from a
            // previous acquisition out of the first output.
            if (upsampling)
            {
                for (int i = 0; i < filterUpsample.Length; ++i)
                {
                    filterUpsample[i].Reset();
                }
            }

            while (mConfig.running)
            {

                List<Frame>[] frameData = new List<Frame>[CHANNEL_COUNT];
                for (int i = 0; i < CHANNEL_COUNT; ++i)
                    frameData[i] = new List<Frame>();

                // A false return marks an error. Samples fetched in this pass are still sent if
                // there are any; the run then ends and the master is told STOPPED.
                bool error = !m_tpm.GetDataSdk(frameData);

                // count[i] is the sample total for channel i across its frames, and maxFrame is
                // the largest total, used as the array length for every high-rate slot. Example:
                // if one high-rate channel got 26 samples, every slot's array has 26 entries and
                // shorter channels are zero-padded.
                int[] count = new int[CHANNEL_COUNT];
                int maxFrame = -1;
                for (int i = 0; i < CHANNEL_COUNT; ++i)
                {
                    foreach (Frame f in frameData[i])
                        count[i] += f.data.Length;
                    maxFrame = Math.Max(maxFrame, count[i]);
                }

                // A pass with no samples on any channel sends nothing, so clients never get empty
                // writes.
                if (maxFrame != 0)
                {

                    int numPts = 0;

                    List<float[]> hfdata = new List<float[]>();
                    //process HF data
                    for (int i = 0; i < 16; ++i)
                    {
                        int k = 0;
                        float[] arr = new float[maxFrame];

                        // High-rate samples sit at channel i*4; each is converted as (raw +
                        // offset) / gain using slot i's saved values.
                        foreach (Frame f in frameData[i * 4])
                        {
                            for (int j = 0; j < f.data.Length; ++j)
                                arr[k + j] = (f.data[j] + WSSettingsManager.Get().Settings.HFChannelOffsets[i]) / WSSettingsManager.Get().Settings.HFChannelGain[i];
                            k += f.data.Length;
                        }

                        if (upsampling)
                        {
                            // Upsampling changes the array length, so count[0] is reused to hold
                            // the longest resulting length and the interleaved buffer is sized to
                            // fit it.
                            arr = TPMSupport.TPM.UpsampleEMG(arr, filterUpsample[i]);
                            count[0] = Math.Max(arr.Length, count[0]);
                        }

                        hfdata.Add(arr);
                    }


                    //interleave data
                    numPts = 16 * Math.Max(count[0], maxFrame);
                    float[] emgwave = new float[numPts];
                    for (int i = 0; i < 16; ++i)
                    {
                        for (int j = 0; j < hfdata[i].Length; ++j)
                        {    
                            emgwave[j * CHANNEL_COUNT / 4 + i] = hfdata[i][j];
                        }
                    }




                    //process LF data
                    float[] accwave = new float[(48 * maxFrame) / 13];
                    int idx = 0;
                    for (int i = 0; i < CHANNEL_COUNT; ++i)
                    {
                        if (i % 4 != 0)
                        {
                            int k = 0;
                            foreach (Frame f in frameData[i])
                            {
                                for (int j = 0; j < f.data.Length; ++j)
                                {
                                    float gain = 0f;
                                    float offset = 0f;
                                    // Sub-channel i % 4 picks which of the three low-rate gain and
                                    // offset arrays applies, and i / 4 picks the slot.
                                    switch (i % 4)
                                    {
                                        case 1:
                                            gain = WSSettingsManager.Get().Settings.LFChannel1Gain[i / 4];
                                            offset = WSSettingsManager.Get().Settings.LFChannel1Offsets[i / 4];
                                            break;
                                        case 2:
                                            gain = WSSettingsManager.Get().Settings.LFChannel2Gain[i / 4];
                                            offset = WSSettingsManager.Get().Settings.LFChannel2Offsets[i / 4];
                                            break;
                                        case 3:
                                            gain = WSSettingsManager.Get().Settings.LFChannel3Gain[i / 4];
                                            offset = WSSettingsManager.Get().Settings.LFChannel3Offsets[i / 4];
                                            break;
                                    }
                                    accwave[((k + j) * 3 * CHANNEL_COUNT) / 4 + idx] = (f.data[j] + offset) / gain; // convert to numeric units)
                                }
                                k += f.data.Length;
                            }
                            idx++;
                        }
                    }

                    //convert to byte array
                    byte[] emgbytes = new byte[emgwave.Length * sizeof(float)];
                    int byteOffset = 0;
                    for (int p=0; p<emgwave.Length; ++p)
                    {
                        byte[] byteWave = BitConverter.GetBytes(emgwave[p]);
                        // Bytes are reversed only when the host byte order differs from the order
                        // the master config asks for, e.g. a big-endian request on a little-endian
                        // host.
                        if ((mConfig.isLittleEndian && !BitConverter.IsLittleEndian) || (!mConfig.isLittleEndian && BitConverter.IsLittleEndian))
                            Array.Reverse(byteWave);
                        Array.Copy(byteWave, 0, emgbytes, byteOffset, sizeof(float));
                        byteOffset += sizeof(float);
                    }

                    //convert to byte array
                    byte[] accbytes = new byte[accwave.Length * sizeof(float)];
                    byteOffset = 0;
                    for (int p = 0; p < accwave.Length; ++p)
                    {
                        byte[] byteWave = BitConverter.GetBytes(accwave[p]);
                        if ((mConfig.isLittleEndian && !BitConverter.IsLittleEndian) || (!mConfig.isLittleEndian && BitConverter.IsLittleEndian))
                            Array.Reverse(byteWave);
                        Array.Copy(byteWave, 0, accbytes, byteOffset, sizeof(float));
                        byteOffset += sizeof(float);
                    }

                    //Send over network to each client
                    lock (clients_syncroot)
                    {

                        for (int i = 0; i < clients_emg.Count; i++)
                        {
                            try
                            {
                                clients_emg[i].GetStream().Write(emgbytes, 0, emgbytes.Length);
                            }
                            catch (Exception e)
                            {
                                // A client is dropped only when the socket reports it
                                // disconnected, and i-- keeps the next client from being skipped
                                // after RemoveAt. A failed write on a still-connected socket is
                                // only logged, and the client is kept.
                                if (clients_emg[i].Connected == false)
                                {
                                    clients_emg[i].Close();
                                    clients_emg.RemoveAt(i);
                                    i--;
                                }
                                Trace.WriteLine("Error writing to socket (EMG data): " + e.Message);
                            }
                        }

                        for (int i = 0; i < clients_acc.Count; i++)
                        {
                            try
                            {
                                clients_acc[i].GetStream().Write(accbytes, 0, accbytes.Length);
                            }
                            catch (Exception e)
                            {
                                if (clients_acc[i].Connected == false)
                                {
                                    clients_acc[i].Close();
                                    clients_acc.RemoveAt(i);
                                    i--;
                                }
                                Trace.WriteLine("Error writing to socket (ACC data): " + e.Message);
                            }

                        }

                        // With no streaming clients left the run ends itself; this also happens on
                        // the first pass with data if no streaming client has connected yet.
                        if ((clients_emg.Count == 0) && (clients_acc.Count == 0))
                            mConfig.running = false;

                    }

                    // On a device error the run ends and the master's command connection gets
                    // STOPPED, a line sent outside the request and reply sequence.
                    if (error)
                    {
                        mConfig.running = false;
                        byte[] message = Encoding.ASCII.GetBytes("STOPPED" + COMMAND_TERMINATOR);
                        mConfig.commClient.GetStream().Write(message, 0, message.Length);
                    }

                }


            } // END OF MAIN while LOOP

            Trace.WriteLine("Leaving data collection thread...");

            // Stops the device under the same lock used to start it; the STOP and QUIT handlers
            // join on this thread, so they return only after this completes.
            lock (m_tpm)
            {
                m_tpm.Stop();
            }

        }




    }
}
