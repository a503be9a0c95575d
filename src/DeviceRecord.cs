using System;
using System.Collections.Generic;
using System.Linq;
using TrimbleFICOMDriver;
using System.IO;

internal class NodeSettings
{
    private int count;
    private bool enabled;

    public NodeSettings()
    {
        Count = 0;
        Enabled = false;
    }

    public NodeSettings(int count, bool enabled)
    {
        Count = count;
        Enabled = enabled;
    }

    public int Count
    {
        get { return count; }
        set { count = value; }
    }

    public bool Enabled
    {
        get { return enabled; }
        set { enabled = value; }
    }
}

internal struct DeviceRecord
{
    private InstrumentSession session;
    private DateTime startedAt;
    private DateTime finishedAt;
    private NodeSettings options;
    private byte[] data;
    private string path;
    private float progress;
    private float speed;
    private IMConfiguredState configState;
    private string label;

    public InstrumentSession Session
    {
        get { return session; }
        set { session = value; }
    }

    public DateTime StartedAt
    {
        get { return startedAt; }
        set { startedAt = value; }
    }

    public DateTime FinishedAt
    {
        get { return finishedAt; }
        set { finishedAt = value; }
    }

    public NodeSettings Options
    {
        get { return options; }
        set { options = value; }
    }

    public byte[] Data
    {
        get { return data; }
        set { data = value; }
    }

    public string Path
    {
        get { return path; }
        set { path = value; }
    }

    public float Progress
    {
        get { return progress; }
        set { progress = value; }
    }

    public float Speed
    {
        get { return speed; }
        set { speed = value; }
    }

    public IMConfiguredState ConfigState
    {
        get { return configState; }
        set { configState = value; }
    }

    public string Label
    {
        get { return label; }
        set { label = value; }
    }
}

internal static class StringExtensions
{
    public static IEnumerable<string> Chunk(this string s, int n)
    {
        if (string.IsNullOrEmpty(s) || n < 1)
        {
            throw new ArgumentException();
        }
        return Enumerable.Range(0, s.Length / n).Select(i => s.Substring(i * n, n));
    }
}
