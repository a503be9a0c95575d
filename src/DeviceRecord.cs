/*
 * Defines plain data holders for an instrument's battery readings and its service, warranty,
 * model, serial, accuracy and configuration details, plus a string helper that splits text into
 * fixed-length pieces. NodeSettings is held by reference inside the DeviceRecord value type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TrimbleFICOMDriver;
using System.IO;

/// <summary>
/// Battery reading pair; the parameterless constructor starts at level 0 and not OK.
/// </summary>
internal class NodeSettings
{
    private int batteryLevel;
    private bool batteryOk;

    public NodeSettings()
    {
        BatteryLevel = 0;
        BatteryOk = false;
    }

    public NodeSettings(int batteryLevel, bool batteryOk)
    {
        BatteryLevel = batteryLevel;
        BatteryOk = batteryOk;
    }

    public int BatteryLevel
    {
        get { return batteryLevel; }
        set { batteryLevel = value; }
    }

    public bool BatteryOk
    {
        get { return batteryOk; }
        set { batteryOk = value; }
    }
}

/// <summary>
/// Because this is a struct, copying a DeviceRecord copies the references in Session, Battery and
/// Model, so both copies share the same session, battery object and byte array.
/// </summary>
internal struct DeviceRecord
{
    private InstrumentSession session;
    private DateTime nextServiceDate;
    private DateTime warrantyDate;
    private NodeSettings battery;
    private byte[] model;
    private string serialNumber;
    private float hzAccuracy;
    private float vAccuracy;
    private IMConfiguredState configState;
    private string legacyConfig;

    public InstrumentSession Session
    {
        get { return session; }
        set { session = value; }
    }

    public DateTime NextServiceDate
    {
        get { return nextServiceDate; }
        set { nextServiceDate = value; }
    }

    public DateTime WarrantyDate
    {
        get { return warrantyDate; }
        set { warrantyDate = value; }
    }

    public NodeSettings Battery
    {
        get { return battery; }
        set { battery = value; }
    }

    public byte[] Model
    {
        get { return model; }
        set { model = value; }
    }

    public string SerialNumber
    {
        get { return serialNumber; }
        set { serialNumber = value; }
    }

    public float HzAccuracy
    {
        get { return hzAccuracy; }
        set { hzAccuracy = value; }
    }

    public float VAccuracy
    {
        get { return vAccuracy; }
        set { vAccuracy = value; }
    }

    public IMConfiguredState ConfigState
    {
        get { return configState; }
        set { configState = value; }
    }

    public string LegacyConfig
    {
        get { return legacyConfig; }
        set { legacyConfig = value; }
    }
}

internal static class StringExtensions
{
    /// <summary>
    /// Throws ArgumentException at once for a null or empty string or a size below 1, because this
    /// is not an iterator method; the pieces themselves are cut lazily. Only whole pieces are
    /// returned: for "abcdefg" with n = 3 the range has 7 / 3 = 2 items, giving "abc" and "def",
    /// and the trailing "g" is dropped.
    /// </summary>
    public static IEnumerable<string> Chunk(this string s, int n)
    {
        if (string.IsNullOrEmpty(s) || n < 1)
        {
            throw new ArgumentException();
        }
        return Enumerable.Range(0, s.Length / n).Select(i => s.Substring(i * n, n));
    }
}
