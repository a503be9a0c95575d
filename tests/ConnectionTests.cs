/*
 * Checks how connecting, disconnecting and a missing instrument or FICOM installation show up in
 * the host's result and status reports.
 */
using Xunit;

namespace CalleRex.Tests
{
    public class ConnectionTests : HostTest
    {
        [Fact]
        public void ConnectReportsTheInstrumentReady()
        {
            // Start points FICOM_INSTRUMENT at a fresh copy of the instrument file and clears any
            // reports left by an earlier test.
            Start();

            Assert.True(orion.Connect());

            Assert.True(orion.InstrumentConnected);
            Assert.Equal("Discover Discovered InstrumentReady", StatusCodes());
            Assert.Equal("Success", ResultCodes());
        }

        [Fact]
        public void DisconnectEndsTheConnectionAndALaterConnectWorks()
        {
            Start();
            orion.Connect();
            // Clearing here leaves only the reports that Disconnect makes for the asserts below.
            Clear();

            orion.Disconnect();

            Assert.False(orion.InstrumentConnected);
            Assert.Contains("Disconnecting", StatusCodes());
            Assert.Equal("Success", ResultCodes());
            Assert.True(orion.Connect());
        }

        [Fact]
        public void ConnectWithoutInstrumentFails()
        {
            Start();
            // The variable is changed after Start, so Connect must read it when it runs. A missing
            // file makes it report two failure codes.
            System.Environment.SetEnvironmentVariable("FICOM_INSTRUMENT", "/nonexistent/instrument.xml");

            Assert.False(orion.Connect());

            Assert.False(orion.InstrumentConnected);
            Assert.Equal("NoInstrumentDetected ConnectionFailed", ResultCodes());
        }

        [Fact]
        public void WithoutFicomConnectAndBatteryCheckReportIt()
        {
            // With the type library key removed, the two calls report FicomNotInstalled, one code
            // each.
            Start(ficom: false);

            Assert.False(orion.Connect());
            Assert.False(orion.IsBatteryOk());

            Assert.Equal("FicomNotInstalled FicomNotInstalled", ResultCodes());
        }
    }
}
