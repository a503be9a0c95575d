/*
 * Provides one shared object that discovers an instrument and logs in to it through a network
 * worker. It then reads and writes instrument variables, checks and installs option keys, changes
 * the stored configuration and flashes firmware. Every outcome is reported as XML strings through
 * the status, result and progress events. Public operations run between TryConnect, which refuses
 * when the driver is absent or the busy flag is held and connects when needed, and
 * TryFinalizeMethod, which clears the flag. Connecting starts the worker and blocks on a shared
 * ManualResetEvent. Network and timer handlers set that event once the instrument is ready or
 * discovery times out.
 */
namespace CalleRex
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;
    using TrimbleFICOMDriver;
    using Trimble.FlashUtility.Interop;

    /// <summary>
    /// Main public facade class of the library controlling communication abilities, instrument operability and status reporting.
    /// </summary>
    public sealed partial class OrionOperations
    {
        #region Events

        /// <summary>
        /// The event callback reporting firmware update progress.
        /// </summary>
        public event ProgressCallback OnReportProgress;

        /// <summary>
        /// The event callback reporting connection and related events status.
        /// </summary>
        public event StatusCallback OnReportStatus;

        /// <summary>
        /// The event callback reporting result of a command.
        /// </summary>
        public event ResultCallback OnReportResult;


        /// <summary>
        /// Raised from the network handler when a session is first adopted. DiscoveredEventHandler
        /// is attached only between StartLogin and EndLogin.
        /// </summary>
        private event EventHandler discoveredEvent;

        /// <summary>
        /// Its handler marks the instrument connected and releases the wait in Connect. StartLogin
        /// attaches the handler and EndLogin detaches it.
        /// </summary>
        private event EventHandler instrumentReadyEvent;

        /// <summary>
        /// Raised when the active session's contact is lost, so that ContactLostEventHandler clears
        /// the connected flag.
        /// </summary>
        private event EventHandler contactLostEvent;

        private event EventHandler contactRefused;

        #endregion Events 

        #region Class Variables and Constants

        /// <summary>
        /// Shared by all instances and created on the first Connect. If DiscoveredEventHandler does
        /// not stop it within its interval, TimeOutWhole ends the connection wait early.
        /// </summary>
        private static System.Timers.Timer discoveryTimer = null;

        private const int CONNECTION_TIMEOUT = 15000;       // within this time window the instrument should connect, otherwise timeout
        private const int COMMAND_TIMEOUT = 2000;           // time window to evaluate the response of a command sent to the instrument
        private const int GRNAPP_DELAY = 1000;
        private const int PING_ATTEMPTS = 36;
        private const int FIRMWARE_UPDATE_TIMEOUT = 540000; // 9 minutes should be enough to upgrade the firmware
        private static readonly bool FTG_MOCK = false;
        private const string FICOM_CLSID = "{F344F94D-0A3B-4B7C-A037-93B70E9B5DAA}\\1.0\\0\\win32";

        /// <summary>
        /// Guards only the creation in CreateInstance. DeleteInstance clears the reference without
        /// taking the lock.
        /// </summary>
        static readonly object padlock = new object();

        /// <summary>
        /// Static, and replaced each time an instance is constructed. Connect, IsOptionInstalled
        /// and SetInstrumentOptions reset it before waiting. The ready handler, the discovery
        /// timeout, the option list check and the option key writer set it.
        /// </summary>
        private static ManualResetEvent syncEvent;

        /// <summary>
        /// When true, WriteVar writes straight to the driver without waiting for a status.
        /// SetInstrumentConfigurationInFlash writes a variable instead of storing to flash, and
        /// InstallFirmware runs a simulated flash.
        /// </summary>
        private readonly bool demoMode;
        private readonly bool forceFlash;
        /// <summary>
        /// Set once in the constructor. The public operations check it, directly or through
        /// TryConnect, before any driver call.
        /// </summary>
        private readonly bool FICOMInstalled;

        /// <summary>
        /// Passed with the firmware path and forceFlash to FlashUpdater.Initialize.
        /// </summary>
        private readonly string cabFile = "";
        /// <summary>
        /// Non-null only between StartLogin and EndLogin. StartLogin uses it to avoid registering
        /// handlers twice.
        /// </summary>
        private SnpNetworkWorker networkWorker;
        /// <summary>
        /// The session every driver call goes through. It is set by the network handler on
        /// Established or Locked, and cleared on ContactLost for the same session and by EndLogin.
        /// </summary>
        private InstrumentSession activeInstrument;
        private const int LOGIN_INTERVAL = 1200;

        #endregion Class Variables and Constants 
        
   
        #region Private Variables

        private bool instrumentReadyFlag = false;
        private bool instrumentConnectedFlag = false;
        /// <summary>
        /// Lets OnFlashProgress report the flash-loader download stage once, until a file download
        /// stage resets it.
        /// </summary>
        private bool flashInstallFlag = false;

        /// <summary>
        /// Set by TryConnect when an operation starts and cleared by TryFinalizeMethod.
        /// RestartInstrument drops it briefly while it reconnects.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Singleton reference. BatteryReader also reaches the driver through it.
        /// </summary>
        private static OrionOperations instance = null;
        /// <summary>
        /// Holds the timeout text written by TimeOutWhole.
        /// </summary>
        private string errorString = "";
        private FIIMAccessLevel accessLevel = FIIMAccessLevel.FIIM_ACCESS_TRIMBLE;

        #endregion Private Variables 

        #region Constructors

        /// <summary>
        /// Private, so instances come only from CreateInstance. The driver counts as installed only
        /// when the registry value is a non-empty string. A missing key yields null and a missing
        /// value yields the empty default, and both leave FICOMInstalled false. Each construction
        /// replaces the static syncEvent.
        /// </summary>
        private OrionOperations(bool demo = false)
        {
            this.demoMode = demo;

            // Synchronization event
            syncEvent = new ManualResetEvent(false);

            //check if FICOM is installed 
            if (!String.IsNullOrEmpty((string)Registry.GetValue(StringLookup.GetString(39114), "", "")))
            {
                FICOMInstalled = true;
            }
        }

        #endregion Constructors 

        #region Properties

        /// <summary>
        /// Gets a value indicating whether a connection is established with the Orion
        /// </summary>
        /// <value>
        /// <c>true</c> if instrument is connected; otherwise, <c>false</c>.
        /// </value>
        public bool InstrumentConnected
        {
            get
            {
                return this.instrumentConnectedFlag;
            }

            // Written by the ready and contact-lost handlers, EndLogin and RestartInstrument.
            // Connect and the spin conditions read it.
            private set
            {
                this.instrumentConnectedFlag = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a command has been sent to Orion
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        public bool IsBusy
        {
            get
            {
                return _busy;
            }
            private set
            {
                _busy = value;
            }
        }

        #endregion Properties 
        
        #region Public Methods

        /// <summary>
        /// Creates the instance.
        /// </summary>
        /// <param name="demo">if set to <c>true</c> [demo].</param>
        /// <returns>this instance or a new</returns>
        public static OrionOperations CreateInstance(bool demo = false)
        {
            // The demo flag only takes effect on the call that builds the instance. Later calls
            // return the existing object whatever flag they pass.
            lock (padlock)
            {
                if (instance == null)
                {
                    instance = new OrionOperations(demo);
                }

                return instance;
            }
        }

        /// <summary>
        /// Deletes the instance previously created.
        /// </summary>
        public static void DeleteInstance()
        {
            // Only drops the reference; an open session and its handlers stay with the old object.
            // The next CreateInstance builds a fresh object and a fresh syncEvent.
            instance = null;
        }

        /// <summary>
        /// Checks if the instrument is able to send the battery status.
        /// </summary>
        /// <returns>
        /// True if the instrument sends the battery information, otherwise false.
        /// </returns>
        public bool IsBatteryOk()
        {
            // Checked here because this path reads the battery without going through TryConnect,
            // so neither the busy flag nor the connection is checked.
            if (!FICOMInstalled)
            {
                SetErrorAndWarning(Definitions.ErrorCode.FicomNotInstalled, "IsBatteryOk");
                return false;
            }

            return GetBatteryState().BatteryOk;
        }

        /// <summary>
        /// Gets the instrument information.
        /// </summary>
        /// <returns>Success if the connection is established and the instrument information were read.</returns>
        public bool GetInstrumentInfo()
        {
            // Captured once and reused for TryConnect and the error report.
            string methodName = GetMethodName();
            bool methodResult = false;

            // Connects first if needed. On any refusal the method still reaches TryFinalizeMethod
            // and returns false.
            if (TryConnect(methodName, true))
            {
                try
                {
                    // Fields are filled one driver read at a time. A read that still throws after
                    // its retries lands in the catch, and the whole call is reported as Unknown.
                    // The two dates are the exception, because their readers fall back to the
                    // minimum date themselves.
                    DeviceRecord info = default(DeviceRecord);

                    float cc;
                    float vc;

                    GetAccuracyCC(out cc, out vc);

                    info.HzAccuracy = cc;
                    info.VAccuracy = vc;
                    info.Battery = GetBatteryState();
                    info.Model = (byte[])ReadVar(FIIMVars.hwModel);
                    info.SerialNumber = (string)ReadVar(FIIMVars.instrSerialNo);
                    info.Session = activeInstrument;
                    info.WarrantyDate = ReadInstrumentWarrantyDate();
                    info.NextServiceDate = ReadInstrumentServiceDate();
                    info.LegacyConfig = (string)ReadVar(FIIMVars.legacyConfig);

                    IMConfiguredState configuredState;

                    // Instruments without the configured-state capability cannot report it, so
                    // they are treated as configured.
                    if (((IFIIMCapabilities)GetActiveInstrumentComponent().GetCapabilities()).IsSupportingFlag4(TrblIMSupportFlag4.IMS2_STORE_CONFIGURED_STATE))
                    {
                        GetActiveInstrumentComponent().GetConfiguredState(out configuredState);
                    }
                    else
                    {
                        configuredState = IMConfiguredState.IMCS_CONFIGURED;
                    }

                    info.ConfigState = configuredState;

                    // The assembled record goes out as XML through the result event; the return
                    // value only says whether it was built.
                    RaiseResult(StatusXmlBuilder.BuildDeviceErrorXml(info, Definitions.ErrorCode.Success, GetMethodName()).ToString());

                    methodResult = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    SetErrorAndWarning(Definitions.ErrorCode.Unknown, methodName, ex.ToString());
                    methodResult = false;
                }
            }

            TryFinalizeMethod();

            return methodResult;
        }


        /// <summary>
        /// Sets the next service date.
        /// </summary>
        /// <param name="newDate">The new date.</param>
        /// <returns>Success if the value has been changed data synchronization is done.</returns>
        public bool SetNextServiceDate(DateTime newDate)
        {
            bool result = false;

            if (TryConnect(GetMethodName()))
            {
                // Stored as four bytes, year low, year high, month, day, which is the layout
                // ReadInstrumentServiceDate decodes.
                byte[] nsd = EncodeDate(newDate);
                // WriteVar waits up to one second for the driver's status. No status within that
                // time counts as failure.
                result = this.WriteVar(FIIMVars.nextServiceDate, nsd);
                Definitions.ErrorCode error = result ? Definitions.ErrorCode.Success : Definitions.ErrorCode.Unknown;
                TryFinalizeMethod();
                SetErrorAndWarning(error, GetMethodName());
            }

            return result;
        }

        /// <summary>
        /// Sets the warranty date.
        /// </summary>
        /// <param name="newDate">The new date.</param>
        /// <returns>Success if the value has been changed data synchronization is done.</returns>
        public bool SetWarrantyDate(DateTime newDate)
        {
            bool result = false;

            if (TryConnect(GetMethodName()))
            {
                // Same encoding and confirmation as SetNextServiceDate, aimed at the warranty
                // variable.
                byte[] nsd = EncodeDate(newDate);
                result = this.WriteVar(FIIMVars.warrantyDate, nsd);
                SetErrorAndWarning(result ? Definitions.ErrorCode.Success : Definitions.ErrorCode.Unknown, GetMethodName());
                TryFinalizeMethod();
            }

            return result;
        }


        /// <summary>
        /// Inverts EncodeDate: bytes 0 and 1 are the year, low byte first. Bytes 3 and 2 give year
        /// 3 + 2 × 256 = 515, followed by month and day. Only ArgumentOutOfRangeException becomes
        /// the minimum date, which covers a zero month or day. Other failures, such as a read that
        /// throws after its retries, propagate to GetInstrumentInfo.
        /// </summary>
        private DateTime ReadInstrumentWarrantyDate()
        {
            DateTime result;

            try
            {
                byte[] warrantyBytes = (byte[])ReadVar(FIIMVars.warrantyDate);
                result = new DateTime(warrantyBytes[0] + (warrantyBytes[1] << 8), warrantyBytes[2], warrantyBytes[3]);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                result = new DateTime(1, 1, 1);
                Console.WriteLine(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Same decoding as ReadInstrumentWarrantyDate, but any exception, including a failed read
        /// or a short byte array, yields the minimum date.
        /// </summary>
        private DateTime ReadInstrumentServiceDate()
        {
            DateTime result;

            try
            {
                byte[] serviceBytes = (byte[])ReadVar(FIIMVars.nextServiceDate);
                result = new DateTime(serviceBytes[0] + (serviceBytes[1] << 8), serviceBytes[2], serviceBytes[3]);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                result = new DateTime(1, 1, 1);
            }

            return result;
        }

        /// <summary>
        /// Both outputs start at zero and stay zero when the driver call fails or throws. A raw
        /// value of 2 maps to 0.5 and every other raw value is divided by three, so 3 gives 1.0 and
        /// 6 gives 2.0.
        /// </summary>
        private void GetAccuracyCC(out float hzAccuracy, out float vAccuracy)
        {
            hzAccuracy = 0f;
            vAccuracy = 0f;

            try
            {
                uint hzRaw;
                uint vRaw;
                FIStatus status = GetActiveInstrumentComponent().GetAccuracyCC(out hzRaw, out vRaw);

                if (status == FIStatus.FIS_OK)
                {
                    hzAccuracy = hzRaw == 2 ? 0.5f : hzRaw / 3f;
                    vAccuracy = vRaw == 2 ? 0.5f : vRaw / 3f;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Connects to the instrument.
        /// </summary>
        /// <param name="silent">if set to <c>true</c> [silent].</param>
        /// <returns>
        /// Success if connected to an operational instrument.
        /// </returns>
        public bool Connect(bool silent = false)
        {
            if (!FICOMInstalled)
            {
                SetErrorAndWarning(Definitions.ErrorCode.FicomNotInstalled, GetMethodName());
                return false;
            }

            try
            {
                // A non-silent call on a connected instrument returns at once. Silent calls, as
                // made by RestartInstrument, always run the discovery and the wait again.
                if (InstrumentConnected && !silent)
                {
                    SetErrorAndWarning(Definitions.ErrorCode.Success, GetMethodName());
                    return true;
                }

                RaiseStatus(Definitions.StatusCode.Discover);

                // Wait till operational instrument is discovered or timed out
                syncEvent.Reset();

                // Built once and reused. With AutoReset off, each Start fires TimeOutWhole at most
                // once, after 5 seconds, unless DiscoveredEventHandler stops it first.
                if (discoveryTimer == null)
                {
                    discoveryTimer = new System.Timers.Timer();
                    discoveryTimer.Interval = 5000;
                    discoveryTimer.AutoReset = false;
                    discoveryTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimeOutWhole);
                }

                discoveryTimer.Start();

                // syncEvent was reset before the worker starts, so a set from the ready handler
                // cannot be wiped by a later reset.
                StartLogin();

                // Wait for several seconds till the timeout
                WaitHandle.WaitAny(new WaitHandle[] { syncEvent }, CONNECTION_TIMEOUT);

                // If feedback that instrument is connected
                if (!InstrumentConnected)
                {
                    // The wait ends on readiness, on the discovery timeout setting syncEvent after
                    // 5 seconds, or after CONNECTION_TIMEOUT. Only the connected flag decides the
                    // outcome. A failed attempt tears the worker down so the next Connect starts a
                    // new login.
                    SetErrorAndWarning(Definitions.ErrorCode.ConnectionFailed, GetMethodName());
                    EndLogin();
                    return false;
                }
                else
                {
                    SetErrorAndWarning(Definitions.ErrorCode.Success, GetMethodName());
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                SetErrorAndWarning(Definitions.ErrorCode.ConnectionFailed, GetMethodName(), ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Disconnect communication session with connected instrument.
        /// </summary>
        public void Disconnect()
        {
            if (!FICOMInstalled)
            {
                SetErrorAndWarning(Definitions.ErrorCode.FicomNotInstalled, GetMethodName());
                return;
            }

            try
            {
                string methodName = GetMethodName();
                // Passing false means Disconnect never triggers a connection; it only claims the
                // busy flag. With no instrument connected it reports success without doing
                // anything else.
                if (TryConnect(methodName, false))
                {
                    RaiseStatus(Definitions.StatusCode.Disconnecting);

                    if (InstrumentConnected)
                    {
                        // EndLogin stops the worker and clears the session and the connected flag
                        // before returning.
                        EndLogin();
                    }

                    SetErrorAndWarning(Definitions.ErrorCode.Success, methodName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                SetErrorAndWarning(Definitions.ErrorCode.Unknown, GetMethodName(), ex.Message);
            }

            // Runs on every path, including when TryConnect refused.
            TryFinalizeMethod();
        }

        /// <summary>
        /// Installs the firmware contained into the file pointed by 'filename'.
        /// </summary>
        /// <param name="filename">Firmware file location</param>
        public void InstallFirmware(string filename)
        {
            // The file is checked before any disconnect, so a bad path leaves the current session
            // untouched.
            if (!File.Exists(filename))
            {
                SetErrorAndWarning(Definitions.ErrorCode.FileNotFound, GetMethodName());
                return;
            }

            // A connected instrument is logged out first. EndLogin clears the flag before
            // returning, so the spin for ContactLost normally succeeds at once. A 2 second timeout
            // is only reported and does not stop the flash.
            if (InstrumentConnected)
            {
                Disconnect();
                if (SpinWait.SpinUntil(ContactLost, COMMAND_TIMEOUT) == false)
                {
                    SetErrorAndWarning(Definitions.ErrorCode.Unknown, GetMethodName());
                }
            }

            // No connection is requested here. TryConnect only checks the driver and the busy
            // flag, and the flash itself works from the file path.
            if (TryConnect(GetMethodName(), false))
            {
                try
                {
                    // DemoFlash only emits simulated status and progress.
                    if (demoMode)
                    {
                        DemoFlash();
                    }
                    else
                    {
                        RealFlash(filename);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from flashing are reported twice: as a failing status and as an
                    // UpdateFirmware result.
                    Console.WriteLine(ex.ToString());
                    RaiseStatus(Definitions.StatusCode.FirmwareUpdateFailing, ex.Message);
                    SetErrorAndWarning(Definitions.ErrorCode.UpdateFirmware, GetMethodName());
                }
            }

            TryFinalizeMethod();
        }

        /// <summary>
        /// Looks for options installed on the instrument and reports the outcome through the result callback.
        /// </summary>
        /// <param name="optionList">Dash separated list of option numbers</param>
        public void IsOptionInstalled(string optionList)
        {
            bool installedOptions = false;

            if (TryConnect(GetMethodName()))
            {
                try
                {
                    // Reset before the check because IsOptionListInstalled sets syncEvent when it
                    // returns normally. The wait below then ends at once; if the check throws, the
                    // catch skips the wait.
                    syncEvent.Reset();

                    installedOptions = IsOptionListInstalled(optionList);

                    // Wait for getting a feedback that instrument option list data is available
                    WaitHandle.WaitAny(new WaitHandle[] { syncEvent }, COMMAND_TIMEOUT);

                    // The outcome travels as a flag in the result XML. The error code is Success
                    // even when options are missing.
                    RaiseResult(StatusXmlBuilder.BuildErrorFlagXml(Definitions.ErrorCode.Success, GetMethodName(), installedOptions).ToString());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    SetErrorAndWarning(Definitions.ErrorCode.OptionsCheck, GetMethodName(), ex.Message);
                }
            }

            TryFinalizeMethod();
        }

        /// <summary>
        /// Determines whether option keys are installed on the connected instrument
        /// </summary>
        /// <param name="compositeKey">Composite of 3 option keys joined with '-'</param>
        /// <returns>
        /// <c>false</c> if the check failed; otherwise <c>true</c>.
        /// </returns>
        public bool CheckInstrumentOptions(string compositeKey)
        {
            bool methodResult = false;

            if (TryConnect(GetMethodName()))
            {
                try
                {
                    // A malformed key throws, and the catch reports it as OptionsCheck. A mismatch
                    // is not an error: it is reported as state false with Success.
                    bool result = InstrumentOptionsCheckKeysMatch(compositeKey);

                    RaiseResult(StatusXmlBuilder.BuildErrorStateXml(Definitions.ErrorCode.Success, GetMethodName(), result).ToString());
                    methodResult = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    SetErrorAndWarning(Definitions.ErrorCode.OptionsCheck, GetMethodName());
                    methodResult = false;
                }
            }

            TryFinalizeMethod();
            return methodResult;
        }

        /// <summary>
        /// Sets the instrument options.
        /// </summary>
        /// <param name="compositeOptionKey">Composite of three option keys joined with '-'</param>
        /// <param name="licensedConfigurations">The licensed configurations.</param>
        /// <param name="restartWhenDone">if set to <c>true</c> [restart when done].</param>
        public void SetInstrumentOptions(string compositeOptionKey, string licensedConfigurations, bool restartWhenDone = true)
        {
            bool result = false;

            try
            {
                string methodName = GetMethodName();
                if (TryConnect(methodName))
                {
                    RaiseStatus(Definitions.StatusCode.OptionsInstalling);
                    // Reset so the wait after writing the keys sees the set done by
                    // WriteRemoteOptionKeys.
                    syncEvent.Reset();

                    // The part number is read and the target configuration resolved before any key
                    // is written. An unsupported part or configuration list therefore throws while
                    // the instrument is still unchanged.
                    int partNumber = Convert.ToInt32(ReadVar(FIIMVars.partNum));

                    Definitions.InstrumentConfig newConfig = GetInstrumentConfig(licensedConfigurations, partNumber);

                    // Writes the three keys in order and, when all succeed, stores the configured
                    // state in flash.
                    result = WriteRemoteOptionKeys(compositeOptionKey);

                    WaitHandle.WaitAny(new WaitHandle[] { syncEvent }, COMMAND_TIMEOUT);

                    if (result)
                    {
                        // Throws if the remote configuration cannot be written. The catch then
                        // reports OptionsInstallation, although the keys are already written.
                        UpdateInstrumentConfig(newConfig, partNumber);

                        if (restartWhenDone)
                        {
                            // RestartInstrument clears the busy flag while it reconnects and sets
                            // it again, so TryFinalizeMethod at the end still clears it.
                            RestartInstrument();
                        }

                        SetErrorAndWarning(Definitions.ErrorCode.Success, methodName);
                    }
                    else
                    {
                        // The literal "Refused" is placed in the method slot of the XML.
                        SetErrorAndWarning(Definitions.ErrorCode.OptionsInstallation, "Refused");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                SetErrorAndWarning(Definitions.ErrorCode.OptionsInstallation, GetMethodName(), ex.Message);
            }

            TryFinalizeMethod();
        }

        #endregion Public Methods

        /// <summary>
        /// Updates the instrument configuration.
        /// </summary>
        /// <param name="newConfig">The new config.</param>
        /// <param name="partNumber">The part number.</param>
        /// <exception cref="System.Exception"></exception>
        private void UpdateInstrumentConfig(Definitions.InstrumentConfig newConfig, int partNumber)
        {
            // A config equal to the enum's zero value is left alone. Otherwise the legacy
            // configuration and variant are written from the embedded table. The SRR configuration
            // also sets legacyMode to 1.
            if (newConfig != default(Definitions.InstrumentConfig))
            {
                if (!UpdateRemoteConfiguration(partNumber, newConfig))
                {
                    throw new Exception("Failed to update part number " + partNumber.ToString() + " to config " + newConfig.ToString());
                }

                if (newConfig == Definitions.InstrumentConfig.FOCUS50_SRR)
                {
                    WriteVar(FIIMVars.legacyMode, 1);
                }
            }
        }

        /// <summary>
        /// Gets the instrument configuration.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <param name="partNumber">The part number.</param>
        /// <returns>
        /// Config enum
        /// </returns>
        /// <exception cref="System.ArgumentException"></exception>
        private Definitions.InstrumentConfig GetInstrumentConfig(string config, int partNumber)
        {
            // Each '|'-separated entry must equal one of the kind message texts exactly. Part
            // numbers 844 and 880 prefer SRR over Autolock, so a list holding both yields
            // FOCUS50_SRR. Part numbers 845 and 881 yield FOCUS50_LRR only when Autolock is
            // listed. Any other part number, or a supported one whose list lacks the needed entry,
            // ends in the ArgumentException.
            IList<string> configs = config.Split('|').ToList();

            switch (partNumber)
            {
                case 844:
                case 880:
                    if (configs.Contains(Definitions.KindMessages[Definitions.MessageKind.SRR]))
                    {
                        return Definitions.InstrumentConfig.FOCUS50_SRR;
                    }

                    if (configs.Contains(Definitions.KindMessages[Definitions.MessageKind.Autolock]))
                    {
                        return Definitions.InstrumentConfig.FOCUS50_Autolock;
                    }

                    break;

                case 845:
                case 881:
                    if (configs.Contains(Definitions.KindMessages[Definitions.MessageKind.Autolock]))
                    {
                        return Definitions.InstrumentConfig.FOCUS50_LRR;
                    }

                    break;
            }

            throw new ArgumentException(config, "Unsupported part number " + partNumber.ToString());
        }

        #region Events Handlers

        /// <summary>
        /// Stopping the timer here keeps TimeOutWhole from cutting the connection wait short once a
        /// session has been adopted.
        /// </summary>
        private void DiscoveredEventHandler(object sender, EventArgs e)
        {
            discoveryTimer.Stop();
            RaiseStatus(Definitions.StatusCode.Discovered);
        }

        /// <summary>
        /// Sets the connected flag before releasing syncEvent, so Connect sees the instrument as
        /// connected when it wakes. RestartInstrument's spin also waits for this flag.
        /// </summary>
        private void InstrumentReadyEventHandler(object sender, EventArgs e)
        {
            RaiseStatus(Definitions.StatusCode.InstrumentReady);
            InstrumentConnected = true;

            syncEvent.Set();
        }

        /// <summary>
        /// Leaves syncEvent alone. InstallFirmware's spin polls the flag this handler clears.
        /// </summary>
        private void ContactLostEventHandler(object sender, EventArgs e)
        {
            RaiseStatus(Definitions.StatusCode.NotConnected);
            InstrumentConnected = false;
        }

        /// <summary>
        /// Fires once, 5 seconds after Connect starts the timer, unless discovery stopped it first.
        /// It reports NoInstrumentDetected and sets syncEvent, so Connect stops waiting before
        /// CONNECTION_TIMEOUT and then decides on the connected flag.
        /// </summary>
        private void TimeOutWhole(object sender, EventArgs e)
        {
            discoveryTimer = sender as System.Timers.Timer;
            discoveryTimer.Stop();

            errorString = "TimeOut";

            RaiseResult(StatusXmlBuilder.BuildErrorMessageXml(Definitions.ErrorCode.NoInstrumentDetected, errorString, "").ToString());

            syncEvent.Set();
        }
        
        #endregion Events Handlers 

        #region Connection

        /// <summary>
        /// Reads the three stored keys and compares them position by position with the
        /// '-'-separated argument. Each of the first three parts must match the looked-up pattern,
        /// or an ArgumentException is thrown. A mismatch does not stop the loop, so later parts are
        /// still validated. Fewer than three parts throws when indexing, and parts beyond the third
        /// are ignored.
        /// </summary>
        private bool InstrumentOptionsCheckKeysMatch(string checkInstrumentKeys)
        {
            RaiseStatus(Definitions.StatusCode.OptionsChecking);

            var checkKeys = new string[3] { (string)ReadVar(FIIMVars.optionKey1), (string)ReadVar(FIIMVars.optionKey2), (string)ReadVar(FIIMVars.optionKey3) };
            string[] compKey = checkInstrumentKeys.Split('-');
            bool checkConfirmed = true;
            Regex expression = new Regex(StringLookup.GetString(40897));

            for (int i = 0; i < checkKeys.Length; i++)
            {
                if (!expression.IsMatch(compKey[i]))
                {
                    throw new ArgumentException("Need 3 four digit numbers as argument with dash '-' as delimiter", checkInstrumentKeys);
                }

                checkConfirmed = checkConfirmed && compKey[i] == checkKeys[i];
            }

            return checkConfirmed;
        }


        /// <summary>
        /// Validates the whole list against the looked-up pattern, splits it on '-', and requires
        /// every number to appear among the option bytes from the driver. The scan stops at the
        /// first missing number: with options {3, 5}, "3-5" gives true and "3-7" gives false.
        /// Numbers above 255 can never equal a byte. syncEvent is set only on a normal return.
        /// </summary>
        private bool IsOptionListInstalled(string optionList)
        {
            Regex expression = new Regex(StringLookup.GetString(40945));
            bool syntaxOK = expression.IsMatch(optionList);

            if (!syntaxOK)
            {
                throw new ArgumentException("Only useful with a list of numbers separated by comma as argument", "optionList to check");
            }

            string[] numericValues = optionList.Split('-');
            object rawData;

            if (GetActiveInstrumentComponent().GetOptionList(out rawData) != FIStatus.FIS_OK)
            {
                throw new Exception("Instrument options list not available.");
            }

            bool result = true; // assume the list to compare is installed

            foreach (string numberString in numericValues)
            {
                int optionNumber;

                if (!int.TryParse(numberString, out optionNumber))
                {
                    throw new ArgumentException(string.Format(StringLookup.GetString(40539), numberString), StringLookup.GetString(40550));
                }

                bool found = false;

                foreach (byte option in (byte[])rawData)
                {
                    if (option == optionNumber)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    result = false;
                    break; // no need to go any further
                }
            }

            syncEvent.Set();
            return result;
        }

        /// <summary>
        /// Flashes from the file, waiting up to FIRMWARE_UPDATE_TIMEOUT (540000 ms, printed as
        /// 540). The finally block stops the nodes and closes the updater on every exit, including
        /// timeouts and exceptions. On timeout the method reports UpdateFirmwareTimeout and returns
        /// without restarting. Otherwise it restarts the instrument and reports the tracker's
        /// result code.
        /// </summary>
        private void RealFlash(string filepath)
        {
            var flasher = new FlashUpdater();
            flasher.ProgressChanged += new FlashProgressHandler(OnFlashProgress);

            try
            {
                flasher.Initialize(filepath, cabFile, forceFlash);

                flasher.BeginUpdate();

                if (!flasher.WaitForCompletion(FIRMWARE_UPDATE_TIMEOUT))
                {
                    Console.WriteLine(StringLookup.GetString(40454), FIRMWARE_UPDATE_TIMEOUT / 1000);
                    SetErrorAndWarning(Definitions.ErrorCode.UpdateFirmwareTimeout, StringLookup.GetString(40503));
                    return;
                }
            }
            finally
            {
                flasher.StopNodes(true);

                flasher.Close();
            }

            RestartInstrument();

            // The tracker is read after Close, and the code it holds then is what gets reported.
            ReportFlashResult(StringLookup.GetString(40503), flasher.Tracker.ResultCode);
        }

        /// <summary>
        /// Reconnects with a silent Connect, which forces a fresh discovery wait, then clears the
        /// connected flag and triggers the flash restart. The result is whether
        /// InstrumentReadyEventHandler marks the instrument connected again within
        /// CONNECTION_TIMEOUT. When the reconnect fails, nothing is restarted and the result is
        /// false.
        /// </summary>
        private bool RestartInstrument()
        {
            bool result = false;

            IsBusy = false;

            bool instrumentLocked = Connect(true);

            if (instrumentLocked)
            {
                // Cleared before the restart, so the spin below waits for a new ready event
                // instead of seeing the old connected state.
                InstrumentConnected = false;

                GetActiveInstrumentComponent().RunFlashRestart();

                result = SpinWait.SpinUntil(InstrumentAppearedOnTheContactList, CONNECTION_TIMEOUT);
            }

            IsBusy = true;

            return result;
        }

        /// <summary>
        /// Requires the configured-state capability and throws NotSupportedException otherwise. In
        /// demo mode the state is written to the legacyConfigStatus variable instead. A non-OK
        /// store status throws, with the status in the message.
        /// </summary>
        private void SetInstrumentConfigurationInFlash(IMConfiguredState newConfig)
        {
            bool canStoreConfiguredState = ((IFIIMCapabilities)GetActiveInstrumentComponent().GetCapabilities()).IsSupportingFlag4(TrblIMSupportFlag4.IMS2_STORE_CONFIGURED_STATE);

            if (!canStoreConfiguredState)
            {
                throw new NotSupportedException(StringLookup.GetString(40235));
            }

            if (demoMode)
            {
                WriteVar(FIIMVars.legacyConfigStatus, newConfig);
                return;
            }

            FIStatus result = GetActiveInstrumentComponent().StoreConfiguredState(newConfig);

            if (result != FIStatus.FIS_OK)
            {
                throw new Exception("Store configured state failed with error: " + result.ToString());
            }
            else
            {
                Console.WriteLine("{0} saved to flash", newConfig);
            }
        }

        /// <summary>
        /// Searches the embedded XML for an InstrumentConfig element whose Operation text equals
        /// the enum member name and whose Numbers element has a child with the part number as text.
        /// For FOCUS50_LRR and part 845, that means Operation "FOCUS50_LRR" and a Numbers child
        /// "845". The first match has its Config text written, then its Variant text, and the
        /// variant only if the config write succeeded. With no match nothing is written and the
        /// result is false.
        /// </summary>
        private bool UpdateRemoteConfiguration(int partNumber, Definitions.InstrumentConfig config)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources referenced by the document are not resolved
            // while loading.
            doc.XmlResolver = null;
            doc.LoadXml(CalleRex.Properties.Resources.DefaultText);
            XmlNodeList ConfigNodes = doc.GetElementsByTagName("InstrumentConfig");

            // Checked before any element is examined, so an instrument without part number queries
            // throws even when a match exists.
            bool supportsPartNumberQueries = ((IFIIMCapabilities)GetActiveInstrumentComponent().GetCapabilities()).IsSupportingFlag4(TrblIMSupportFlag4.IMS2_QUERY_PART_NUM);

            if (!supportsPartNumberQueries)
            {
                throw new Exception("FIIM_QUERY_PART_NUM not supported");
            }

            bool responseMatched = false;
            string legacyConfig = "";
            string legacyVariant = "";

            foreach (XmlNode node in ConfigNodes)
            {
                XmlNode target = node.SelectSingleNode("Operation");

                if (target == null || target.InnerText != config.ToString())
                {
                    continue;
                }

                XmlNode targetNum = node.SelectSingleNode("Numbers");

                if (targetNum == null)
                {
                    continue;
                }

                foreach (XmlNode numbers in targetNum)
                {
                    if (numbers != null && numbers.InnerText == partNumber.ToString())
                    {
                        // SelectSingleNode returns null when Config or Variant is missing, and
                        // reading InnerText then throws.
                        legacyConfig = node.SelectSingleNode("Config").InnerText;
                        legacyVariant = node.SelectSingleNode("Variant").InnerText;
                        responseMatched = WriteVar(FIIMVars.legacyConfig, legacyConfig);
                        return responseMatched && WriteVar(FIIMVars.legacyVariant, legacyVariant);
                    }
                }
            }

            return responseMatched;
        }


        /// <summary>
        /// A result code of zero or below counts as success: 0 or -1 report Success and 3 reports
        /// UpdateFirmware. The raw code goes into the XML either way.
        /// </summary>
        private void ReportFlashResult(string method, int resultCode, string info = "")
        {
            Definitions.ErrorCode respCode = Definitions.ErrorCode.UpdateFirmware;

            if (resultCode <= 0)
            {
                respCode = Definitions.ErrorCode.Success;
            }

            if (OnReportResult != null)
            {
                string message = StatusXmlBuilder.BuildErrorDetailXml(respCode, method, resultCode, info).ToString();
                OnReportResult(message);
            }
        }

        /// <summary>
        /// Every error or success report is printed with its text from Definitions.ErrorString and
        /// also sent through the result event as XML.
        /// </summary>
        private void SetErrorAndWarning(Definitions.ErrorCode error, string method, string info = "")
        {
            string message = StatusXmlBuilder.BuildErrorMessageXml(error, method, info).ToString();

            Console.WriteLine("CalleRex error code: {0} - {1}", error, Definitions.ErrorString[error]);
            if (OnReportResult != null)
            {
                OnReportResult(message);
            }
        }

        private void RaiseResult(string message)
        {
            if (OnReportResult != null)
            {
                OnReportResult(message);
            }
        }

        /// <summary>
        /// Flash-stage overload: wraps the progress item into progress XML and does not print.
        /// </summary>
        private void RaiseStatus(Definitions.StatusCode status, FlashProgressItem statusUpdate, string info = "")
        {
            string message = StatusXmlBuilder.BuildProgressXml(status, statusUpdate, info).ToString();

            if (OnReportStatus != null)
            {
                OnReportStatus(message);
            }
        }

        /// <summary>
        /// Prints the status with its looked-up text and sends status XML. The info text only goes
        /// into the XML.
        /// </summary>
        private void RaiseStatus(Definitions.StatusCode status, string info = "")
        {
            const string logText = "RaiseStatus  {0} - {1}";

            Console.WriteLine(logText, status, Definitions.StatusString[status]);

            string message = StatusXmlBuilder.BuildStatusXml(status, info).ToString();

            if (OnReportStatus != null)
            {
                OnReportStatus(message);
            }
        }

        private void RaiseSendProgress(int percentage)
        {
            if (OnReportProgress != null)
            {
                OnReportProgress(percentage);
            }
        }

        /// <summary>
        /// Turns driver flash progress into status events and a percentage. During file downloads
        /// the flash-loader stage is logged once, until a file download stage clears
        /// flashInstallFlag. File uploads, loader boots and flash restarts are always logged.
        /// </summary>
        private void OnFlashProgress(FlashAction action, FlashProgressItem statusUpdate)
        {
            bool shouldBeLogged = false;

            switch (action)
            {
                case FlashAction.FIA_FILE_DOWNLOAD:
                    FlashSatelliteStage stage = statusUpdate.stage;

                    switch (stage)
                    {
                        case FlashSatelliteStage.FSS_DOWNLOAD_FLASHLOADER:
                            if (!flashInstallFlag)
                            {
                                flashInstallFlag = true;
                                shouldBeLogged = true;
                            }

                            break;

                        case FlashSatelliteStage.FSS_DOWNLOAD_FILE:
                        case FlashSatelliteStage.FSS_DOWNLOAD_FILE_COMPLETED:
                            shouldBeLogged = true;
                            flashInstallFlag = false;
                            break;

                        default:
                            break;
                    }

                    break;

                case FlashAction.FIA_FILE_UPLOAD:
                case FlashAction.FIA_FLASHLOADER_BOOT:
                case FlashAction.FIA_FLASHRESTART:
                    shouldBeLogged = true;
                    break;

                case FlashAction.FIA_NONE:
                    Console.WriteLine("Uknonwn error: reporter - boh");
                    break;

                default:
                    break;
            }

            if (shouldBeLogged)
            {
                Console.WriteLine("reporter {0} - {1}", statusUpdate.stage, action);
                RaiseStatus(Definitions.StatusCode.FirmwareUpdating, statusUpdate);
            }

            if (statusUpdate.nFilePosition != 0 && statusUpdate.nFileSize != 0)
            {
                // The percentage comes from the task index, not the file position, and is sent
                // only while both file position and size are non-zero. Task 3 of 4 gives 75. The
                // float division before the cast makes 1 of 3 give 33 rather than 0.
                int totalProgress = (int)((float)statusUpdate.nTaskIndex / statusUpdate.nTaskCount * 100);
                RaiseSendProgress(totalProgress);
            }
        }

        /// <summary>
        /// Inverse of the date decoding in the two readers: year low byte, year high byte, month,
        /// day. A year of 515 becomes 3 then 2.
        /// </summary>
        internal byte[] EncodeDate(DateTime dt)
        {
            byte[] dateBytes = new byte[]
            {
                (byte)(dt.Year & 0x00FF),
                (byte)((dt.Year & 0xFF00) >> 8),
                (byte)dt.Month,
                (byte)dt.Day
            };
            return dateBytes;
        }

        /// <summary>
        /// Clears the busy flag that TryConnect set. Public operations call it at their end
        /// whatever the outcome.
        /// </summary>
        private void TryFinalizeMethod()
        {
            IsBusy = false;
        }

        /// <summary>
        /// StackTrace(1) skips this method's own frame, so frame 0 is the method that called
        /// GetMethodName.
        /// </summary>
        private string GetMethodName()
        {
            StackTrace r = new StackTrace(1);
            string name = r.GetFrame(0).GetMethod().Name;
            return name;
        }

        /// <summary>
        /// Tries to connect if not already connected.
        /// </summary>
        /// <param name="methodCaller">The method caller's name (optional).</param>
        /// <param name="connectIfNeeded">if set to <c>true</c> then connect to the instrument if not connected yet.</param>
        /// <returns>
        /// Success if connection is wanted and the instrument is connected (already connected or connecting now).
        /// </returns>
        private bool TryConnect(string methodCaller, bool connectIfNeeded = true)
        {
            // A missing driver is reported before the busy check, and the busy check comes before
            // any connection attempt. When a connection is needed but absent, Connect's result is
            // returned directly, without raising OperationStarted or setting the busy flag.
            if (!FICOMInstalled)
            {
                SetErrorAndWarning(Definitions.ErrorCode.FicomNotInstalled, methodCaller);
                return false;
            }

            if (IsBusy)
            {
                SetErrorAndWarning(Definitions.ErrorCode.Busy, methodCaller);
                return false;
            }

            if (connectIfNeeded && !InstrumentConnected)
            {
                return Connect();
            }

            // Reached only when already connected or when no connection was requested.
            RaiseStatus(Definitions.StatusCode.OperationStarted, methodCaller);

            IsBusy = true;

            return true;
        }

        private bool RemoteConnectionHandler(InstrumentSession im)
        {
            Console.WriteLine("Discovery complete");
            return im.TryStart();
        }

        private FIIMDrv GetActiveInstrumentComponent()
        {
            // A missing session and any failure getting the primary handler's driver both end in
            // the same generic exception.
            if (activeInstrument != null)
            {
                try
                {
                    return activeInstrument.GetPrimaryHandler().Driver;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }

            throw new Exception("Internal exception, FIIM not found");
        }

        /// <summary>
        /// Retries on any exception. The counter is compared before it is incremented, so the read
        /// is tried six times, 50 ms apart, before the last exception is rethrown.
        /// </summary>
        private object ReadVar(FIIMVars var)
        {
            const int Attempts = 5;
            int a = 0;

            while (true)
            {
                try
                {
                    object result = GetActiveInstrumentComponent().GetVariable(var);
                    Console.WriteLine("GetVariable >> Variable {0} content {1}", var, result);
                    return result;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());

                    if (a++ >= Attempts)
                    {
                        throw ex;
                    }

                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// In demo mode the variable is set straight on the driver and counted as written.
        /// Otherwise a waiter is attached to the primary handler's StatusChanged, the write is
        /// issued, and the call waits up to one second. The handler is then removed with a new
        /// delegate for the same method and target, which delegate equality matches to the one
        /// added.
        /// </summary>
        private bool WriteVar(FIIMVars var, object data)
        {
            SetResultWaiter waiter = new SetResultWaiter();

            if (demoMode)
            {
                FIIMDrv inst = GetActiveInstrumentComponent();
                inst.SetVariable(var, data);

                const string LogText = "FICOM Contact Lost - SetVariable << Variable {0} content {1}";
                Console.WriteLine(LogText, var, data);
                return true;
            }

            waiter.resultSignal = new AutoResetEvent(false);
            // Preset to refused, so a wait that times out reads as a failed write.
            waiter.resultState = new IMDriver.StatusEventArgs(FIStatus.FIS_REFUSE, default(FIIMVars));     // assume refuse write
            IMDriver primaryHandler = activeInstrument.GetPrimaryHandler();
            primaryHandler.StatusChanged += new IMDriver.StatusHandler(waiter.OnResultReceived);
            primaryHandler.SetVariable(var, data);

            waiter.resultSignal.WaitOne(1000);
            primaryHandler.StatusChanged -= new IMDriver.StatusHandler(waiter.OnResultReceived);

            Console.WriteLine(StringLookup.GetString(40092), var, data);

            // Any StatusChanged raised during the wait sets the outcome. Its variable field is
            // recorded in the waiter but not compared here.
            return waiter.resultState.status == FIStatus.FIS_OK;
        }

        /// <summary>
        /// Does nothing while a worker exists, so a second call during an open login registers
        /// nothing. Otherwise it attaches the three local handlers, creates the worker, tracks the
        /// instrument and controller pair, and subscribes to the worker's network and driver
        /// events. EndLogin undoes these steps.
        /// </summary>
        private void StartLogin()
        {
            if (networkWorker != null)
            {
                return;
            }

            // register to the events
            discoveredEvent += DiscoveredEventHandler;
            instrumentReadyEvent += InstrumentReadyEventHandler;
            contactLostEvent += ContactLostEventHandler;

            // start the connection process
            networkWorker = new SnpNetworkWorker();
            networkWorker.TrackFIPair(FINames.FIN_INSTRUMENT, FINames.FIN_CONTROLLER);
            networkWorker.NetworkEvent += new SnpNetworkWorker.NetworkEventHandler(OnNetworkEvent);
            networkWorker.DriverEvent += new SnpNetworkWorker.DriverEventHandler(OnDriverEvent);
        }

        /// <summary>
        /// Hands each network event to a thread-pool thread through BeginInvoke, so the worker's
        /// callback returns at once and is not held by the two second pause below.
        /// </summary>
        private void OnNetworkEvent(object sender, SnpNetworkWorker.NetworkEventArgs e)
        {
            SnpNetworkWorker.NetworkEventHandler handler = new SnpNetworkWorker.NetworkEventHandler(OnActiveIMEventHandler);

            Console.WriteLine("In Active IM goBack..");
            handler.BeginInvoke(sender, e, null, null);
        }

        private void OnActiveIMEventHandler(object sender, SnpNetworkWorker.NetworkEventArgs e)
        {
            // Runs on pool threads, so several events can be handled at the same time. A session
            // is adopted only while no instrument is active.
            switch (e.Kind)
            {
                case SnpNetworkWorker.NetworkEventArgs.NetworkEventKind.Established:
                    // asset contact established
                    if (activeInstrument != null)
                    {
                        return;
                    }

                    // The session is stored first, then the discovered event stops the discovery
                    // timer, and after a two second pause the session is started.
                    activeInstrument = e.Entry;
                    discoveredEvent(this, EventArgs.Empty);
                    Console.WriteLine(StringLookup.GetString(33567), e.Entry);
                    Thread.Sleep(2000);
                    RemoteConnectionHandler(activeInstrument);
                    return;

                case SnpNetworkWorker.NetworkEventArgs.NetworkEventKind.AssetLost:
                    // notification about the asset no longer available
                    Console.WriteLine(StringLookup.GetString(33569), e.Entry);
                    return;

                case SnpNetworkWorker.NetworkEventArgs.NetworkEventKind.ContactLost:
                    // Erase the active instrument
                    if (object.ReferenceEquals(activeInstrument, e.Entry))
                    {
                        // Only the active session's loss clears the connected flag; losses of
                        // other sessions are just printed.
                        contactLostEvent(this, EventArgs.Empty);
                        activeInstrument = null;
                    }

                    Console.WriteLine(StringLookup.GetString(33655), e.Entry);
                    return;

                case SnpNetworkWorker.NetworkEventArgs.NetworkEventKind.Locked:
                    // Locked adopts and starts a session without raising the discovered event, so
                    // the discovery timer keeps running.
                    if (activeInstrument == null)
                    {
                        activeInstrument = e.Entry;
                        RemoteConnectionHandler(activeInstrument);
                    }

                    Console.WriteLine(StringLookup.GetString(33643), e.Entry);
                    return;

                case SnpNetworkWorker.NetworkEventArgs.NetworkEventKind.ContactRefused:
                    Console.WriteLine(StringLookup.GetString(33590), e.Entry);
                    return;

                default:
                    return;
            }
        }

        /// <summary>
        /// Only clears instrumentReadyFlag; the wait in Connect is not released here.
        /// </summary>
        private void OnContactRefused(FIStatus status, object iminfo)
        {
            Console.WriteLine("Contact refused: " + status.ToString());

            instrumentReadyFlag = false;
        }

        /// <summary>
        /// Simulates a flash in eleven steps of one second, 0 to 100 in tens. It raises
        /// FirmwareUpdating at 0 and 50 and sends each percentage after its pause, about eleven
        /// seconds in all.
        /// </summary>
        private void DemoFlash()
        {
            for (int progress = 0; progress <= 100; progress += 10)
            {
                if (progress == 0 || progress == 50)
                {
                    RaiseStatus(Definitions.StatusCode.FirmwareUpdating);
                }

                Thread.Sleep(1000);
                RaiseSendProgress(progress);
            }
        }

        /// <summary>
        /// Splits on '-' and requires every part to be exactly four digits, then writes the first
        /// three parts in order with 500 ms between writes. Short-circuiting stops the writes at
        /// the first failure, and the configured state is stored only when all three succeed. Fewer
        /// than three parts pass validation but throw when indexed; extra parts are validated and
        /// ignored. syncEvent is set on a normal return.
        /// </summary>
        private bool WriteRemoteOptionKeys(string keys)
        {
            bool ready = true;

            string[] theKeys = keys.Split('-');

            if (theKeys.Count() == 0)
            {
                throw new ArgumentException("Invalid option key", StringLookup.GetString(40685));
            }

            Regex expression = new Regex(@"^[0-9]{4}$");
            foreach (string k in theKeys)
            {
                if (!expression.IsMatch(k))
                {
                    throw new ArgumentException("Invalid OPKey: " + k, StringLookup.GetString(40607));
                }
            }

            Console.Write("Writing ({0}-{1}-{2}) to instrument option keys, waiting, or timeout!", theKeys[0], theKeys[1], theKeys[2]);
            ready = ready && WriteVar(FIIMVars.optionKey1, theKeys[0]);
            Thread.Sleep(500);
            ready = ready && WriteVar(FIIMVars.optionKey2, theKeys[1]);
            Thread.Sleep(500);
            ready = ready && WriteVar(FIIMVars.optionKey3, theKeys[2]);

            if (ready)
            {
                // Throws NotSupportedException when the instrument lacks the capability, after the
                // keys are already written.
                SetInstrumentConfigurationInFlash(IMConfiguredState.IMCS_CONFIGURED);
            }

            syncEvent.Set();

            return ready;
        }

        /// <summary>
        /// Detaches the local handlers and the network handler first, so no further network events
        /// arrive, then runs and stops the worker. The driver handler stays attached for one more
        /// second before it is detached. The worker and session are then dropped and the connected
        /// flag cleared, so a later StartLogin builds a new worker.
        /// </summary>
        private void EndLogin()
        {
            // unregister to the events
            discoveredEvent -= DiscoveredEventHandler;
            instrumentReadyEvent -= InstrumentReadyEventHandler;
            contactLostEvent -= ContactLostEventHandler;
            networkWorker.NetworkEvent -= new SnpNetworkWorker.NetworkEventHandler(OnNetworkEvent);

            networkWorker.RunLoop();
            networkWorker.RequestStop();

            Thread.Sleep(1000);

            networkWorker.DriverEvent -= new SnpNetworkWorker.DriverEventHandler(OnDriverEvent);

            networkWorker = null;
            activeInstrument = null;

            InstrumentConnected = false;
        }
        #endregion Connection 

        #region Spin conditions

        /// <summary>
        /// Polled by SpinWait.SpinUntil in InstallFirmware after a disconnect.
        /// </summary>
        private bool ContactLost()
        {
            return !InstrumentConnected;
        }

        /// <summary>
        /// Polled by RestartInstrument after the flash restart.
        /// </summary>
        private bool InstrumentAppearedOnTheContactList()
        {
            return InstrumentConnected;
        }

        #endregion

        /// <summary>
        /// Collects one battery reading from a driver data event and signals dataReady when it
        /// arrives.
        /// </summary>
        private sealed class BatteryReader
        {
            public NodeSettings batteryInfo;
            public AutoResetEvent dataReady;

            /// <summary>
            /// Ignores data without a battery state. A level of 50 or more counts as OK, so 49 is
            /// not and 50 is. After a reading it sets the driver's data event rate to once through
            /// the singleton instance, then signals the waiting thread.
            /// </summary>
            internal void OnDataReceived(FIIMData data)
            {
                IFIIMPowerMode power = (IFIIMPowerMode)data.Power;
                IMBatteryState state = power.BatteryState;

                if (state == IMBatteryState.IMBS_NOT_AVAILABLE)
                {
                    return;
                }

                batteryInfo.BatteryLevel = power.BatteryLevel;
                batteryInfo.BatteryOk = batteryInfo.BatteryLevel >= 50;

                OrionOperations.instance.GetActiveInstrumentComponent().DataEventRate = IMDataEventRate.IMDER_ONCE;

                dataReady.Set();
            }
        }

        /// <summary>
        /// Carries the outcome of one WriteVar call from the driver's status event to the thread
        /// waiting on resultSignal.
        /// </summary>
        private sealed class SetResultWaiter
        {
            public IMDriver.StatusEventArgs resultState;
            public AutoResetEvent resultSignal;

            /// <summary>
            /// Copies status and variable into the preset state, then wakes WriteVar.
            /// </summary>
            internal void OnResultReceived(object sender, IMDriver.StatusEventArgs e)
            {
                resultState.status = e.status;
                resultState.variable = e.variable;
                resultSignal.Set();
            }
        }
    }
}
