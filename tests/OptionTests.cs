/*
 * Checks option queries, option key comparison and option installation, and which inputs are
 * refused. Results are read from the operation and device_status fields of the last result, or
 * from its code.
 */
using Xunit;

namespace CalleRex.Tests
{
    public class OptionTests : HostTest
    {
        [Fact]
        public void OptionCheckLooksForEveryNumberInTheOptionList()
        {
            Start();

            // "1-5" is a range. It gives device_status success, while "1-7" gives fail. The comma
            // form "1,5" is refused with the code OptionsCheck.
            orion.IsOptionInstalled("1-5");
            Assert.Equal("success", LastResult().Element("device_status").Value);

            orion.IsOptionInstalled("1-7");
            Assert.Equal("fail", LastResult().Element("device_status").Value);

            orion.IsOptionInstalled("1,5");
            Assert.EndsWith("OptionsCheck", ResultCodes());
        }

        [Fact]
        public void OptionKeysCheckComparesTheThreeKeys()
        {
            Start();
            // With no instrument file the check returns false. The next Start writes a new file
            // and resets the variable.
            System.Environment.SetEnvironmentVariable("FICOM_INSTRUMENT", "/nonexistent/instrument.xml");
            Assert.False(orion.CheckInstrumentOptions("1111-2222-3333"));

            Start();

            Assert.True(orion.CheckInstrumentOptions("1111-2222-3333"));
            Assert.Equal("Success", LastResult().Element("operation").Value);

            // A wrong third key still returns true, since the comparison itself ran, but the
            // operation is Fail. Only malformed keys return false.
            Assert.True(orion.CheckInstrumentOptions("1111-2222-4444"));
            Assert.Equal("Fail", LastResult().Element("operation").Value);

            // A group that is not all digits, or only two groups, is refused with OptionsCheck.
            Assert.False(orion.CheckInstrumentOptions("1111-22a2-3333"));
            Assert.EndsWith("OptionsCheck", ResultCodes());

            Assert.False(orion.CheckInstrumentOptions("1111-2222"));
            Assert.EndsWith("OptionsCheck", ResultCodes());
        }

        [Fact]
        public void InstallOptionsWritesKeysAndConfigurationAndRestarts()
        {
            Start();

            // The true argument restarts the instrument. Afterwards it is connected again, the new
            // keys match, and legacy_config and configured_state show the new configuration.
            orion.SetInstrumentOptions("4321-8765-2109", "Autolock|SRR", true);

            Assert.EndsWith("Success", ResultCodes());
            Assert.True(orion.InstrumentConnected);
            Assert.True(orion.CheckInstrumentOptions("4321-8765-2109"));
            Assert.Equal("Success", LastResult().Element("operation").Value);
            orion.GetInstrumentInfo();
            Assert.Equal("F50 SRR", Device("legacy_config"));
            Assert.Equal("IMCS_CONFIGURED", Device("configured_state"));
        }

        [Fact]
        public void InstallOptionsRefusesWhatTheCodeDoesNotSupport()
        {
            // With partNum 845, SRR is refused. A key whose middle group has only three digits is
            // also refused.
            Start(changes: new[] { "<variable name=\"partNum\" type=\"int\">844</variable>", "<variable name=\"partNum\" type=\"int\">845</variable>" });

            orion.SetInstrumentOptions("4321-8765-2109", "SRR", false);
            Assert.EndsWith("OptionsInstallation", ResultCodes());

            orion.SetInstrumentOptions("4321-876-2109", "Autolock", false);
            Assert.EndsWith("OptionsInstallation", ResultCodes());

            Start(changes: new[] { "<variable name=\"partNum\" type=\"int\">844</variable>", "<variable name=\"partNum\" type=\"int\">999</variable>" });

            orion.SetInstrumentOptions("4321-8765-2109", "Autolock", false);
            Assert.EndsWith("OptionsInstallation", ResultCodes());

            // The refused install left the instrument's original keys in place.
            Assert.True(orion.CheckInstrumentOptions("1111-2222-3333"));
            Assert.Equal("Success", LastResult().Element("operation").Value);

            // Without the optionKey3 variable, the install is refused as well.
            Start(changes: new[] { "<variable name=\"optionKey3\" type=\"string\">3333</variable>", "" });

            orion.SetInstrumentOptions("4321-8765-2109", "Autolock", false);
            Assert.EndsWith("OptionsInstallation", ResultCodes());
        }
    }
}
