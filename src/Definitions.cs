using System.Collections.Generic;
using System.Text;

using TrimbleFICOMDriver;

namespace CalleRex
{
public class Definitions
{
    public enum ErrorCode {
        Success,                   // $00  No Error
        Cancelled,                 // $01  Operation cancelled by user
        NoInstrumentDetected,      // $02  Instruments was not detected on the port
        ConnectionFailed,          // $03  Error when we connect to the instrument
        UpdateFirmware,            // $04  General error when updating firmware
        UpdateFirmwareTimeout,     // $05  Timeout when we wait for instrument to reboot
        UpdateFirmwareWrongFile,   // $06  Firmware not valid for this instrument
        UpdateFirmwareBatteryError,// $07  Battery level too low
        OptionsInstallation,       // $08  Install Options failed
        OptionsCheck,              // $09  Check Options failed
        SetVariableFail,           // $10  Set code to check the options failed
        Busy,                      // $11  The instrument FI object waiting to do something
        FicomNotInstalled,         // $12  FICOM not installed to check instrument configuration
        NotSupported,              // $13  These instrument don't have that possibility, e.g. Nova don't have laser enable or disable
        Unknown,                   // $14
        FileNotFound               // $15  Firmware file not found
    }

    public enum StatusCode
    {
        Connecting,            // $00
        Connected,             // $01
        Disconnecting,         // $02
        NotConnected,          // $03
        Discover,              // $04
        Discovered,            // $05
        OptionsInstalling,     // $06
        OptionsChecking,       // $07
        OperationStarted,      // $08
        CancellingOperation,   // $09
        FirmwareCopying,       // $10
        FirmwareUpdating,      // $11
        FirmwareUpdateFailing, // $12 
        SetModelConfigString,  // $13
        InstrumentReady        // $14
    }



    // Definition of the error strings related to the API
    public static readonly Dictionary<Definitions.ErrorCode, string > ErrorString = new Dictionary<Definitions.ErrorCode, string>()
    {
        { Definitions.ErrorCode.Success,                  "Success" },
        { Definitions.ErrorCode.Cancelled,                "Cancelled" },
        { Definitions.ErrorCode.NoInstrumentDetected,     "No Instrument detected." },
        { Definitions.ErrorCode.ConnectionFailed,         "Connection failed." },
        { Definitions.ErrorCode.SetVariableFail,          "Set code to run object-dependent commands failed." },
        { Definitions.ErrorCode.Busy,                     "The Instrument is busy." },
        { Definitions.ErrorCode.OptionsInstallation,      "Option Installation failed." },
        { Definitions.ErrorCode.UpdateFirmwareTimeout,    "Uploading timeout." },
        { Definitions.ErrorCode.UpdateFirmwareWrongFile,  "Wrong firmware file." },
        { Definitions.ErrorCode.UpdateFirmware,           "An error occurred during firmware upload." },
        { Definitions.ErrorCode.UpdateFirmwareBatteryError, "Low battery level." },
        { Definitions.ErrorCode.OptionsCheck,             "Check Options failed." },
        { Definitions.ErrorCode.FicomNotInstalled,        "FICOM not installed" },
        { Definitions.ErrorCode.NotSupported,             "These instrument don't have that possibility" },
        { Definitions.ErrorCode.Unknown,                  "Unknown error." },
        { Definitions.ErrorCode.FileNotFound,             "Firmware file not found." }
    };

    // Definition of the strings related to the API
    public static readonly Dictionary<Definitions.StatusCode, string> StatusString = new Dictionary<Definitions.StatusCode, string>()
    {
        { Definitions.StatusCode.Connecting,           "Connecting..." },
        { Definitions.StatusCode.Connected,            "Connected" },
        { Definitions.StatusCode.Disconnecting,        "Disconnecting..." },
        { Definitions.StatusCode.NotConnected,         "-" },
        { Definitions.StatusCode.Discover,             "Discovering Instrument..." },
        { Definitions.StatusCode.Discovered,           "Port selected!" },
        { Definitions.StatusCode.FirmwareCopying,      "Copying Firmware to alternate memory..." },
        { Definitions.StatusCode.FirmwareUpdating,     "Updating Firmware..." },
        { Definitions.StatusCode.FirmwareUpdateFailing, "Firmware update failing, wait until the instrument restarts..." },
        { Definitions.StatusCode.CancellingOperation,  "Cancelling Operation..." },
        { Definitions.StatusCode.OptionsInstalling,    "Installing Option..." },
        { Definitions.StatusCode.OptionsChecking,      "Checking installed options..." },
        { Definitions.StatusCode.OperationStarted,     "Operation Started..." },
        { Definitions.StatusCode.SetModelConfigString, "Setting Model configuration..." },
        { Definitions.StatusCode.InstrumentReady,      "Instrument ready" }
    };


    internal enum InstrumentConfig { NotApplicable = 0, FOCUS50_Autolock = 1, FOCUS50_SRR = 2, FOCUS50_LRR = 3 };

    internal enum MessageKind { Autolock = 0, SRR = 1 };

    internal static readonly Dictionary<Definitions.MessageKind, string> KindMessages = new Dictionary<Definitions.MessageKind, string>()
    {
        { Definitions.MessageKind.Autolock, StringLookup.GetString(38173) },
        { Definitions.MessageKind.SRR,      StringLookup.GetString(38201) },        
    };
}
}
