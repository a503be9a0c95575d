// Stand-in: the simulated Focus 50 instrument behind the FICOM and Flash Utility stand-ins.
// Its description is an XML file: stubs/instrument.xml beside this assembly, or the file that the
// environment variable FICOM_INSTRUMENT names; a missing file puts no instrument on the network.
// A file is read once per process, and its instrument keeps what is written to it.
namespace Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using TrimbleFICOMDriver;

    internal class SimulatedInstrument
    {
        private const int RESTART_DELAY = 1000;

        private static readonly Dictionary<string, SimulatedInstrument> loaded = new Dictionary<string, SimulatedInstrument>();

        private readonly List<SNPNetwork> networks = new List<SNPNetwork>();
        private readonly List<FIIMDrv> drivers = new List<FIIMDrv>();
        private MemoryStream receivedImage;

        private SimulatedInstrument(XElement root)
        {
            Name = (string)root.Attribute("name");
            NetworkCode = (int)root.Attribute("networkCode");
            Serial = (int)root.Attribute("serial");
            FirmwareVersion = (string)root.Attribute("firmware");
            Online = true;

            Variables = new Dictionary<FIIMVars, object>();
            foreach (XElement variable in root.Elements("variable"))
            {
                string text = variable.Value.Trim();
                object value;
                switch ((string)variable.Attribute("type"))
                {
                    case "bytes":
                        value = text.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
                        break;
                    case "int":
                        value = int.Parse(text);
                        break;
                    default:
                        value = text;
                        break;
                }

                Variables[(FIIMVars)Enum.Parse(typeof(FIIMVars), (string)variable.Attribute("name"))] = value;
            }

            Options = root.Element("options").Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(byte.Parse).ToArray();
            HzAccuracy = (uint)root.Element("accuracy").Attribute("hz");
            VAccuracy = (uint)root.Element("accuracy").Attribute("v");
            BatteryLevel = (int?)root.Element("battery")?.Attribute("level") ?? -1;
            ConfiguredState = (IMConfiguredState)Enum.Parse(typeof(IMConfiguredState), root.Element("configuredState").Value);
            Capabilities = root.Element("capabilities").Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => (TrblIMSupportFlag4)Enum.Parse(typeof(TrblIMSupportFlag4), c)).ToList();
        }

        /// <summary>
        /// The instrument of the file named now, null when that file does not exist.
        /// </summary>
        public static SimulatedInstrument Current
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("FICOM_INSTRUMENT");
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetDirectoryName(typeof(SimulatedInstrument).Assembly.Location), "instrument.xml");
                }

                path = Path.GetFullPath(path);
                lock (loaded)
                {
                    if (!loaded.ContainsKey(path))
                    {
                        if (!File.Exists(path))
                        {
                            return null;
                        }

                        loaded[path] = new SimulatedInstrument(XDocument.Load(path).Root);
                    }

                    return loaded[path];
                }
            }
        }

        public string Name { get; private set; }

        public int NetworkCode { get; private set; }

        public int Serial { get; private set; }

        public string FirmwareVersion { get; private set; }

        public bool Online { get; private set; }

        public Dictionary<FIIMVars, object> Variables { get; private set; }

        public byte[] Options { get; private set; }

        public uint HzAccuracy { get; private set; }

        public uint VAccuracy { get; private set; }

        public int BatteryLevel { get; private set; }

        public IMConfiguredState ConfiguredState { get; set; }

        public List<TrblIMSupportFlag4> Capabilities { get; private set; }

        /// <summary>
        /// The firmware version of an image: its first line, null when it has none.
        /// </summary>
        public static string ReadVersion(byte[] image)
        {
            string line = new StreamReader(new MemoryStream(image)).ReadLine();
            return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
        }

        public void Attach(SNPNetwork network)
        {
            lock (this)
            {
                networks.Add(network);
                if (Online)
                {
                    network.Post(SNPNetworkEventType.SNPNE_FI_ADDED, this);
                }
            }
        }

        public void Detach(SNPNetwork network)
        {
            lock (this)
            {
                networks.Remove(network);
            }
        }

        public bool Connect(FIIMDrv driver, int networkCode, int serial)
        {
            lock (this)
            {
                if (!Online || networkCode != NetworkCode || serial != Serial)
                {
                    return false;
                }

                drivers.Add(driver);
                Announce(SNPNetworkEventType.SNPNE_FI_CONNECTED);
                return true;
            }
        }

        public void Disconnect(FIIMDrv driver)
        {
            lock (this)
            {
                drivers.Remove(driver);
            }
        }

        /// <summary>
        /// Leaves the network, dropping its drivers, and comes back a moment later.
        /// </summary>
        public void FlashRestart()
        {
            lock (this)
            {
                Online = false;
                foreach (FIIMDrv driver in drivers.ToArray())
                {
                    driver.Disconnect();
                }

                Announce(SNPNetworkEventType.SNPNE_FI_REMOVED);
            }

            new Thread(() =>
            {
                Thread.Sleep(RESTART_DELAY);
                lock (this)
                {
                    Online = true;
                    Announce(SNPNetworkEventType.SNPNE_FI_ADDED);
                }
            }) { IsBackground = true }.Start();
        }

        public void BeginFirmware()
        {
            receivedImage = new MemoryStream();
        }

        public void ReceiveFirmware(byte[] chunk, int offset, int count)
        {
            receivedImage.Write(chunk, offset, count);
        }

        public void CommitFirmware()
        {
            FirmwareVersion = ReadVersion(receivedImage.ToArray());
            receivedImage = null;
        }

        private void Announce(SNPNetworkEventType type)
        {
            foreach (SNPNetwork network in networks)
            {
                network.Post(type, this);
            }
        }
    }
}
