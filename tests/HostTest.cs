/*
 * Base class for every test here. It rebuilds the OrionOperations singleton against a temporary,
 * per-test copy of instrument.xml and records every result, status and progress event it raises.
 * Start must come first in a test: it writes the instrument file, registers the FICOM type
 * library, drops the old instance and subscribes to the new one. Tests then read the recorded
 * reports through the static helpers, turning hex codes into enum names. All three lists share the
 * lock on results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TrimbleFICOMDriver;
using Xunit;

// OrionOperations is a singleton with static timers: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalleRex.Tests
{
    /// <summary>
    /// Drives OrionOperations as a host does, on an instrument file of the test's own.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        // static: the library's static timer reports through the instance that created it
        private static readonly List<string> results = new List<string>();
        private static readonly List<string> statuses = new List<string>();
        private static readonly List<int> progress = new List<int>();

        protected OrionOperations orion;

        /// <summary>
        /// Each pair of changes is a text that must occur in the instrument file, then its
        /// replacement. For example, { "level=\"80\"", "level=\"50\"" } sets the battery level to
        /// 50. Start can be called more than once in a test, and each call disposes of the previous
        /// instance.
        /// </summary>
        protected OrionOperations Start(bool demo = false, bool ficom = true, params string[] changes)
        {
            string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "instrument.xml"));
            for (int i = 0; i < changes.Length; i += 2)
            {
                // Failing when the text is absent stops a change that no longer matches from being
                // silently ignored.
                Assert.Contains(changes[i], text);
                text = text.Replace(changes[i], changes[i + 1]);
            }

            Environment.SetEnvironmentVariable("FICOM_INSTRUMENT", TempFile(".xml", text));

            FicomSetup.RegisterTypeLibrary();
            if (!ficom)
            {
                // Deleting this type library key after registering it makes the library find no
                // FICOM installation.
                Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(@"TypeLib\{F344F94D-0A3B-4B7C-A037-93B70E9B5DAA}");
            }

            // Disconnect the old instance before deleting it, so a connection does not carry into
            // the next instance.
            Dispose();
            OrionOperations.DeleteInstance();
            orion = OrionOperations.CreateInstance(demo);
            orion.OnReportResult += r => { lock (results) { results.Add(r); } };
            orion.OnReportStatus += s => { lock (results) { statuses.Add(s); } };
            orion.OnReportProgress += p => { lock (results) { progress.Add(p); } };
            // Drops any events raised while subscribing, so tests see only the events from their
            // own calls.
            Clear();
            return orion;
        }

        public void Dispose()
        {
            if (orion != null && orion.InstrumentConnected)
            {
                orion.Disconnect();
            }
        }

        protected static string TempFile(string extension, string text)
        {
            // A GUID name keeps each file separate, so a path given to the library is never
            // rewritten by a later Start.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllText(path, text);
            return path;
        }

        protected static void Clear()
        {
            lock (results)
            {
                results.Clear();
                statuses.Clear();
                progress.Clear();
            }
        }

        protected static List<int> Progress()
        {
            lock (results)
            {
                return progress.ToList();
            }
        }

        // the results' codes by name, in order
        protected static string ResultCodes()
        {
            lock (results)
            {
                // Each result is an XML document whose code element is hex. It is cast to
                // ErrorCode, so the string reads like "Discover Discovered InstrumentReady".
                return string.Join(" ", results.Select(r => (Definitions.ErrorCode)Code(XElement.Parse(r))));
            }
        }

        // the statuses' codes by name, in order
        protected static string StatusCodes()
        {
            lock (results)
            {
                return string.Join(" ", statuses.Select(s => (Definitions.StatusCode)Code(XElement.Parse(s))));
            }
        }

        protected static XElement LastResult()
        {
            lock (results)
            {
                return XElement.Parse(results.Last());
            }
        }

        /// <summary>
        /// Reads one child of the device element of the last result, as GetInstrumentInfo reports
        /// it.
        /// </summary>
        protected static string Device(string name)
        {
            return LastResult().Element("device").Element(name).Value;
        }

        private static int Code(XElement element)
        {
            // Parsed as hex, so a code of "1A" becomes 26.
            return int.Parse(element.Element("code").Value, NumberStyles.HexNumber);
        }
    }
}
