// Stand-in for FICOM, the instrument communication driver (COM type library TrimbleFICOMDriver).
// It declares only what CalleRex calls and works on the simulated instrument of SimulatedInstrument.cs.
namespace TrimbleFICOMDriver
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Microsoft.Win32;
    using Stubs;

    public enum FINames { FI_INVALID, FI_LEICA_GSI, FI_SNIP, FIN_INSTRUMENT, FIN_CONTROLLER }

    public enum SNPNetworkEventType { SNPNE_FI_ADDED, SNPNE_FI_REMOVED, SNPNE_FI_CONNECTED }

    public enum FIStatus { FIS_OK, FIS_REFUSE }

    public enum FIIMVars
    {
        hwModel, instrSerialNo, legacyConfig, legacyConfigStatus, legacyMode, legacyVariant,
        nextServiceDate, optionKey1, optionKey2, optionKey3, partNum, warrantyDate
    }

    public enum FIIMAccessLevel { FIIM_ACCESS_TRIMBLE }

    public enum IMConfiguredState { IMCS_NOT_CONFIGURED, IMCS_CONFIGURED }

    public enum TrblIMSupportFlag4 { IMS2_STORE_CONFIGURED_STATE, IMS2_QUERY_PART_NUM }

    public enum IMBatteryState { IMBS_NOT_AVAILABLE, IMBS_OK }

    public enum IMDataEventRate { IMDER_ONCE, IMDER_1HZ }

    public delegate void DataEventHandler(FIIMData data);

    public delegate void StatusEventHandler(FIStatus status, FIIMVars variable);

    public interface IFIIMCapabilities
    {
        bool IsSupportingFlag4(TrblIMSupportFlag4 flag);
    }

    public interface IFIIMPowerMode
    {
        IMBatteryState BatteryState { get; }

        int BatteryLevel { get; }
    }

    /// <summary>
    /// What the installer of FICOM does: registers its type library.
    /// </summary>
    public static class FicomSetup
    {
        public static void RegisterTypeLibrary()
        {
            Registry.SetValue(@"HKEY_CLASSES_ROOT\TypeLib\{F344F94D-0A3B-4B7C-A037-93B70E9B5DAA}\1.0\0\win32", "", typeof(FIIMDrv).Assembly.Location);
        }
    }

    public class SNPNetworkEvent
    {
        public SNPNetworkEventType Type;
        public FINames FI;
        public int Serial;
        public int NetworkCode;
        public string Network;
    }

    /// <summary>
    /// The SNP network: queues the events of the FIs on it until they are read.
    /// </summary>
    public class SNPNetwork
    {
        private readonly Queue<SNPNetworkEvent> events = new Queue<SNPNetworkEvent>();
        private SimulatedInstrument instrument;

        public void Open()
        {
            instrument = SimulatedInstrument.Current;
            if (instrument != null)
            {
                instrument.Attach(this);
            }
        }

        public void Close()
        {
            if (instrument != null)
            {
                instrument.Detach(this);
            }
        }

        /// <summary>
        /// The next event waiting, null when there is none.
        /// </summary>
        public SNPNetworkEvent GetNextEvent()
        {
            lock (events)
            {
                return events.Count > 0 ? events.Dequeue() : null;
            }
        }

        internal void Post(SNPNetworkEventType type, SimulatedInstrument source)
        {
            lock (events)
            {
                events.Enqueue(new SNPNetworkEvent { Type = type, FI = FINames.FIN_INSTRUMENT, Serial = source.Serial, NetworkCode = source.NetworkCode, Network = source.Name });
            }
        }
    }

    public class FIIMData
    {
        internal FIIMData(object power)
        {
            Power = power;
        }

        public object Power { get; private set; }
    }

    /// <summary>
    /// The instrument driver: reads and writes the variables and state of the instrument it is connected to.
    /// </summary>
    public class FIIMDrv : IFIIMCapabilities, IFIIMPowerMode
    {
        private SimulatedInstrument instrument;
        private Timer dataTimer;

        public event DataEventHandler OnData;

        public event StatusEventHandler OnStatus;

        /// <summary>
        /// Rate of the power data events; IMDER_ONCE stops them.
        /// </summary>
        public IMDataEventRate DataEventRate
        {
            set
            {
                StopData();
                if (value != IMDataEventRate.IMDER_ONCE)
                {
                    Instrument();
                    dataTimer = new Timer(SendData, null, 0, 1000 / (int)value);
                }
            }
        }

        IMBatteryState IFIIMPowerMode.BatteryState
        {
            get { return Instrument().BatteryLevel < 0 ? IMBatteryState.IMBS_NOT_AVAILABLE : IMBatteryState.IMBS_OK; }
        }

        int IFIIMPowerMode.BatteryLevel
        {
            get { return Instrument().BatteryLevel; }
        }

        public FIStatus Connect(int networkCode, int serial)
        {
            SimulatedInstrument current = SimulatedInstrument.Current;
            if (current == null || !current.Connect(this, networkCode, serial))
            {
                return FIStatus.FIS_REFUSE;
            }

            instrument = current;
            return FIStatus.FIS_OK;
        }

        public void Disconnect()
        {
            StopData();
            if (instrument != null)
            {
                instrument.Disconnect(this);
                instrument = null;
            }
        }

        public object GetVariable(FIIMVars var)
        {
            object value;
            if (!Instrument().Variables.TryGetValue(var, out value))
            {
                throw new ArgumentException("The instrument has no variable " + var);
            }

            return value;
        }

        /// <summary>
        /// Writes a variable that the instrument holds, refuses any other; the result comes back through OnStatus.
        /// </summary>
        public FIStatus SetVariable(FIIMVars var, object data)
        {
            FIStatus status = FIStatus.FIS_REFUSE;
            if (Instrument().Variables.ContainsKey(var))
            {
                Instrument().Variables[var] = data;
                status = FIStatus.FIS_OK;
            }

            if (OnStatus != null)
            {
                OnStatus(status, var);
            }

            return status;
        }

        public object GetCapabilities()
        {
            Instrument();
            return this;
        }

        bool IFIIMCapabilities.IsSupportingFlag4(TrblIMSupportFlag4 flag)
        {
            return Instrument().Capabilities.Contains(flag);
        }

        public FIStatus GetConfiguredState(out IMConfiguredState state)
        {
            state = Instrument().ConfiguredState;
            return FIStatus.FIS_OK;
        }

        public FIStatus StoreConfiguredState(IMConfiguredState state)
        {
            if (!Instrument().Capabilities.Contains(TrblIMSupportFlag4.IMS2_STORE_CONFIGURED_STATE))
            {
                return FIStatus.FIS_REFUSE;
            }

            Instrument().ConfiguredState = state;
            return FIStatus.FIS_OK;
        }

        public FIStatus GetAccuracyCC(out uint hz, out uint v)
        {
            hz = Instrument().HzAccuracy;
            v = Instrument().VAccuracy;
            return FIStatus.FIS_OK;
        }

        public FIStatus GetOptionList(out object options)
        {
            options = Instrument().Options;
            return FIStatus.FIS_OK;
        }

        public void RunFlashRestart()
        {
            Instrument().FlashRestart();
        }

        private SimulatedInstrument Instrument()
        {
            SimulatedInstrument connected = instrument;
            if (connected == null)
            {
                throw new InvalidOperationException("FIIMDrv is not connected to an instrument");
            }

            return connected;
        }

        private void SendData(object state)
        {
            DataEventHandler handler = OnData;
            if (handler != null && instrument != null)
            {
                handler(new FIIMData(this));
            }
        }

        private void StopData()
        {
            if (dataTimer != null)
            {
                dataTimer.Dispose();
                dataTimer = null;
            }
        }
    }
}
