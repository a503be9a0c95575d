using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

internal static class StateHelper
{
    // first states of the state machines of StreamDecoder
    private static readonly Dictionary<int, int> m_states = new Dictionary<int, int>()
    {
        { 73, 0 },
        { 74, 8 },
        { 75, 1 }
    };

    /// <summary>
    /// Throws KeyNotFoundException for any key other than 73, 74 or 75.
    /// </summary>
    public static int FirstState(int key)
    {
        return m_states[key];
    }

    // Inflates the deflated source into the destination
    public static void Inflate(Stream source, Stream destination)
    {
        // Reads raw deflate data. leaveOpen is true, so source stays open after the inflater is
        // disposed.
        using (DeflateStream inflater = new DeflateStream(source, CompressionMode.Decompress, true))
        {
            inflater.CopyTo(destination);
        }
    }
}
