/*
 * Maps integer ids to fixed strings held in one static dictionary, built once when the class is
 * first used, and returns the string for a given id. The values are plain text, composite format
 * patterns with placeholders such as {0} for callers to fill, and regular expression patterns.
 */
using System.Collections.Generic;

internal static class StringLookup
{
    /// <summary>
    /// The collection initializer calls Add for each entry, so adding an id that is already present
    /// makes type initialization fail and every later use of the class throw. Repeated values under
    /// different ids, such as "keys" at 40607 and 40685, are allowed.
    /// </summary>
    private static readonly Dictionary<int, string> m_strings = new Dictionary<int, string>()
    {
        { 33092, "{0}{1}{2}{3}" },
        { 33109, "\0" },
        { 33111, "model" },
        { 33288, "node_name" },
        { 33305, "node_id" },
        { 33326, "serial_number" },
        { 33332, "prefix" },
        { 33336, "legacy_config" },
        { 33347, "command_id" },
        { 33361, "device" },
        { 33390, "code" },
        { 33400, "{0:X}" },
        { 33404, "message" },
        { 33414, "battery_ok" },
        { 33419, "battery_level" },
        { 33424, "hz_accuracy" },
        { 33440, "N/A" },
        { 33444, "v_accuracy" },
        { 33460, "configured_state" },
        { 33472, "number" },
        { 33503, "{0:yyyy-MM-dd}" },
        { 33516, "next_service_date" },
        { 33532, "warranty_date" },
        { 33567, "Instrument {0} established" },
        { 33569, "Instrument {0} no longer available" },
        { 33590, "Contact refused by {0}" },
        { 33643, "Instrument {0} locked" },
        { 33655, "Contact lost with {0}" },
        { 33712, "response" },
        { 37325, "Starting " },
        { 37331, "Shutting down " },
        { 38173, "Autolock" },
        { 38201, "SRR" },
        { 38372, "Flash Utility engine is not registered" },
        { 38912, "Started node " },
        { 38959, "{0:00}:{1:00}:{2:00}" },
        { 38962, "-" },
        { 38967, "{0}%" },
        { 39038, " update started" },
        { 39114, @"HKEY_CLASSES_ROOT\TypeLib\{F344F94D-0A3B-4B7C-A037-93B70E9B5DAA}\1.0\0\win32" },
        { 39216, "Update failed" },
        { 39292, " updated: {0} with {1} on node {2} ({3})" },
        { 39322, "Flash engine not available" },
        { 39380, " could not be updated" },
        { 39405, "Satellite removed" },
        { 39410, "Stopping the update" },
        { 39561, "Uploading to {0}" },
        { 39615, "{0}: uploading {1}" },
        { 39675, "{0} updated" },
        { 39742, "Initializing the flash engine" },
        { 39827, "All nodes stopped" },
        { 40092, "SetVariable << Variable {0} content {1}" },
        { 40235, "The instrument cannot store its configured state" },
        { 40454, "Firmware update timed out after {0} s" },
        { 40503, "InstallFirmware" },
        { 40539, "Option {0} is not a valid number" },
        { 40550, "optionList" },
        { 40607, "keys" },
        { 40685, "keys" },
        { 40897, "^[0-9]{4}$" },
        { 40945, "^[0-9]+(-[0-9]+)*$" }
    };

    public static string GetString(int id)
    {
        // The indexer has no fallback: an id missing from the table throws KeyNotFoundException.
        // For example, GetString(33111) returns "model", and GetString(33400) returns "{0:X}", a
        // pattern the caller still has to format.
        return m_strings[id];
    }
}
