/*
 * Reads a header from the source, then writes the rest of the source into a new MemoryStream. The
 * header holds a compression flag, a 16-bit length, that many data bytes and a 4-byte key, and the
 * data is XORed with the key. The rest is inflated through StateHelper when the flag is set and
 * copied as is otherwise. Both phases are state machines whose entry state comes from
 * StateHelper.FirstState, so step order follows the state each case assigns.
 */
using System.IO;

internal class StreamDecoder
{
    public static MemoryStream DecodeStream(Stream source)
    {
        bool compressed = false;
        int length = 0;
        byte[] data = null;
        byte[] key = null;
        MemoryStream output = null;
        int index = 0;
        BinaryReader reader = new BinaryReader(source);

        // The chain 1, 2, 7, 5, 0, 4, 9, 3 reads the header fields in order; any state outside 0
        // to 10 restarts from FirstState(74).
        int state = StateHelper.FirstState(74);
        bool reading = true;
        while (reading)
        {
            switch (state)
            {
                case 0:
                    key = new byte[4];
                    state = 4;
                    break;
                case 1:
                    compressed = reader.ReadBoolean();
                    state = 2;
                    break;
                case 2:
                    // An unsigned 16-bit length caps the data at 65535 bytes.
                    length = reader.ReadUInt16();
                    state = 7;
                    break;
                case 3:
                    // With a length of zero and index zero, the loop stops before touching the
                    // empty array.
                    if (index != 0 || index < length)
                    {
                        state = 6;
                    }
                    else
                    {
                        reading = false;
                    }
                    break;
                case 4:
                    reader.Read(key, 0, 4);
                    state = 9;
                    break;
                case 5:
                    reader.Read(data, 0, length);
                    state = 0;
                    break;
                case 6:
                    // The key repeats every four bytes: for a length of 6, bytes 4 and 5 are XORed
                    // with key bytes 0 and 1.
                    data[index] = (byte)(data[index] ^ key[index % 4]);
                    state = 10;
                    break;
                case 7:
                    data = new byte[length];
                    state = 5;
                    break;
                case 8:
                    // The boolean read here is discarded; it only advances the reader.
                    reader.ReadBoolean();
                    state = StateHelper.FirstState(75);
                    break;
                case 9:
                    index = 0;
                    state = 3;
                    break;
                case 10:
                    index++;
                    if (index < length)
                    {
                        state = 6;
                    }
                    else
                    {
                        reading = false;
                    }
                    break;
                default:
                    state = StateHelper.FirstState(74);
                    break;
            }
        }

        int step = StateHelper.FirstState(75);
        bool done = false;
        while (!done)
        {
            switch (step)
            {
                case 0:
                    output = new MemoryStream();
                    step = 2;
                    break;
                case 1:
                    // Reads a string from the decoded data and drops it; the decoded bytes are not
                    // otherwise used in the output.
                    new BinaryReader(new MemoryStream(data, false)).ReadString();
                    step = StateHelper.FirstState(73);
                    break;
                case 2:
                    // The payload is whatever follows the header in the source, from the reader's
                    // current position.
                    if (compressed)
                    {
                        StateHelper.Inflate(reader.BaseStream, output);
                    }
                    else
                    {
                        CopyStream(reader.BaseStream, output);
                    }
                    done = true;
                    break;
                case 3:
                    StateHelper.Inflate(reader.BaseStream, output);
                    done = true;
                    break;
                default:
                    step = StateHelper.FirstState(75);
                    break;
            }
        }

        // Rewinding lets the caller read the result from its start.
        output.Position = 0L;
        return output;
    }

    private static void CopyStream(Stream source, Stream destination)
    {
        byte[] buffer = new byte[4096];
        int read;
        // Copies in 4096-byte chunks until Read returns zero at the end of the source.
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            destination.Write(buffer, 0, read);
        }
    }
}
