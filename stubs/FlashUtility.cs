// Stand-in for the Flash Utility engine (COM type library Trimble.FlashUtility.Interop).
// It declares only what CalleRex calls and flashes the simulated instrument of SimulatedInstrument.cs.
namespace Trimble.FlashUtility.Interop
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Stubs;

    // 6 is the action of a node that left the engine
    public enum FlashAction
    {
        FIA_NONE = 0, FIA_FILE_DOWNLOAD = 1, FIA_FILE_UPLOAD = 2, FIA_FLASHLOADER_BOOT = 3, FIA_FLASHRESTART = 4,
        FlashAction_Scanning = 5, FlashAction_Updating = 7, FlashAction_UpdateFailed = 8
    }

    public enum FlashSatelliteStage
    {
        FSS_DOWNLOAD_FLASHLOADER, FSS_DOWNLOAD_FILE, FSS_DOWNLOAD_FILE_COMPLETED,
        FlashSatelliteStage_Uploading, FlashSatelliteStage_EndUpdated
    }

    public struct FlashItem
    {
        public string sDeviceName;
        public int nNetwork;
        public string sFI;
        public int nSerial;
        public string sSnpNode;
    }

    public struct FlashProgressItem
    {
        public string sSnpNode;
        public string sFI;
        public string sFilename;
        public FlashSatelliteStage stage;
        public int nFilePosition;
        public int nFileSize;
        public int nTaskIndex;
        public int nTaskCount;
    }

    public class InstrumentVersion
    {
        private readonly string version;

        internal InstrumentVersion(string version)
        {
            this.version = version;
        }

        public override string ToString()
        {
            return version;
        }
    }

    public interface IFlashProgress
    {
        void Ping();

        void SatelliteInfo(int fitotals, int firemainingtoenumerate, FlashAction action, FlashItem fi);

        void UpdateProgress(FlashAction action, FlashProgressItem item);
    }

    public interface IFlashEngine
    {
        int AddCallback(ref Guid id, IFlashProgress callback);

        void RemoveCallback(int id);

        void Initialize(string destination, string hexPath);

        void Close();

        string GetFirmwareVersion(string file);

        InstrumentVersion GetInstrumentFirmwareVersion(string node);

        void StartNode2(string node, bool autoLock, bool callMeBack);

        void StopNode(string node);
    }

    /// <summary>
    /// The flash engine: sends a firmware file to the instrument in chunks, on a thread of its own per node.
    /// </summary>
    public class FlashEngineClass : IFlashEngine
    {
        private const int CHUNK_SIZE = 64;
        private const int CHUNK_DELAY = 20;

        private readonly Dictionary<int, IFlashProgress> callbacks = new Dictionary<int, IFlashProgress>();
        private readonly HashSet<string> stopping = new HashSet<string>();
        private string destination;
        private int nextId;

        public int AddCallback(ref Guid id, IFlashProgress callback)
        {
            lock (callbacks)
            {
                callbacks.Add(++nextId, callback);
            }

            SimulatedInstrument instrument = SimulatedInstrument.Current;
            if (instrument != null && instrument.Online)
            {
                FlashItem fi = new FlashItem { sDeviceName = instrument.Name, nNetwork = instrument.NetworkCode, sFI = "FIN_INSTRUMENT", nSerial = instrument.Serial, sSnpNode = NodeOf(instrument) };
                callback.SatelliteInfo(1, 0, FlashAction.FlashAction_Scanning, fi);
            }

            return nextId;
        }

        public void RemoveCallback(int id)
        {
            lock (callbacks)
            {
                callbacks.Remove(id);
            }
        }

        public void Initialize(string destination, string hexPath)
        {
            this.destination = destination;
        }

        public void Close()
        {
            lock (callbacks)
            {
                callbacks.Clear();
            }
        }

        public string GetFirmwareVersion(string file)
        {
            return SimulatedInstrument.ReadVersion(File.ReadAllBytes(file));
        }

        public InstrumentVersion GetInstrumentFirmwareVersion(string node)
        {
            return new InstrumentVersion(Find(node).FirmwareVersion);
        }

        public void StartNode2(string node, bool autoLock, bool callMeBack)
        {
            SimulatedInstrument instrument = Find(node);
            string file = destination;
            lock (stopping)
            {
                stopping.Remove(node);
            }

            new Thread(() => Update(instrument, node, file)) { IsBackground = true }.Start();
        }

        public void StopNode(string node)
        {
            lock (stopping)
            {
                stopping.Add(node);
            }
        }

        private static string NodeOf(SimulatedInstrument instrument)
        {
            return instrument.NetworkCode.ToString();
        }

        private static SimulatedInstrument Find(string node)
        {
            SimulatedInstrument instrument = SimulatedInstrument.Current;
            if (instrument == null || !instrument.Online || NodeOf(instrument) != node)
            {
                throw new ArgumentException("No instrument on node " + node);
            }

            return instrument;
        }

        private void Update(SimulatedInstrument instrument, string node, string file)
        {
            FlashProgressItem item = new FlashProgressItem { sSnpNode = node, sFI = "FIN_INSTRUMENT", sFilename = file };
            byte[] image = null;
            try
            {
                image = File.ReadAllBytes(file);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            if (image == null || SimulatedInstrument.ReadVersion(image) == null)
            {
                item.stage = FlashSatelliteStage.FlashSatelliteStage_EndUpdated;
                Report(FlashAction.FlashAction_UpdateFailed, item);
                return;
            }

            item.nFileSize = image.Length;
            item.nTaskCount = (image.Length + CHUNK_SIZE - 1) / CHUNK_SIZE;
            item.stage = FlashSatelliteStage.FSS_DOWNLOAD_FLASHLOADER;
            Report(FlashAction.FIA_FLASHLOADER_BOOT, item);
            Report(FlashAction.FIA_FILE_DOWNLOAD, item);

            instrument.BeginFirmware();
            item.stage = FlashSatelliteStage.FSS_DOWNLOAD_FILE;
            while (item.nFilePosition < image.Length)
            {
                lock (stopping)
                {
                    if (stopping.Contains(node))
                    {
                        item.stage = FlashSatelliteStage.FlashSatelliteStage_EndUpdated;
                        Report(FlashAction.FlashAction_UpdateFailed, item);
                        return;
                    }
                }

                int count = Math.Min(CHUNK_SIZE, image.Length - item.nFilePosition);
                instrument.ReceiveFirmware(image, item.nFilePosition, count);
                item.nFilePosition += count;
                item.nTaskIndex++;
                Report(FlashAction.FIA_FILE_DOWNLOAD, item);
                Thread.Sleep(CHUNK_DELAY);
            }

            item.stage = FlashSatelliteStage.FSS_DOWNLOAD_FILE_COMPLETED;
            Report(FlashAction.FIA_FILE_DOWNLOAD, item);
            instrument.CommitFirmware();
            Report(FlashAction.FIA_FLASHRESTART, item);

            item.stage = FlashSatelliteStage.FlashSatelliteStage_EndUpdated;
            Report(FlashAction.FlashAction_Updating, item);
        }

        private void Report(FlashAction action, FlashProgressItem item)
        {
            List<IFlashProgress> listeners;
            lock (callbacks)
            {
                listeners = new List<IFlashProgress>(callbacks.Values);
            }

            foreach (IFlashProgress listener in listeners)
            {
                listener.UpdateProgress(action, item);
            }
        }
    }
}
