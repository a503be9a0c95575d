/*
 * Checks firmware installation through the flash engine, from sending the file to reconnecting,
 * and its demo form. Firmware files are temporary files whose first line is the version. After a
 * real install, the version is read back from the engine for node 4210057.
 */
using System.Linq;
using Trimble.FlashUtility.Interop;
using Xunit;

namespace CalleRex.Tests
{
    public class FirmwareTests : HostTest
    {
        [Fact]
        public void FirmwareUpdateSendsTheFileAndReconnects()
        {
            Start();
            orion.Connect();
            // The first line, 2.0.7, is the version the engine reports afterwards. The 1000 F
            // characters give the file a body to send.
            string firmware = TempFile(".hex", "2.0.7\n" + new string('F', 1000));

            orion.InstallFirmware(firmware);

            Assert.Contains("FirmwareUpdating", StatusCodes());
            Assert.Equal(100, Progress().Last());
            Assert.EndsWith("Success", ResultCodes());
            Assert.Equal("InstallFirmware", LastResult().Element("command_id").Value);
            // The final result carries chunk_size 0.
            Assert.Equal("0", LastResult().Element("chunk_size").Value);
            Assert.True(orion.InstrumentConnected);
            Assert.Equal("2.0.7", new FlashEngineClass().GetInstrumentFirmwareVersion("4210057").ToString());
        }

        [Fact]
        public void FirmwareUpdateOfAFileThatCannotBeReadFails()
        {
            Start();

            // An empty file cannot be read as firmware, so the last result code is UpdateFirmware.
            orion.InstallFirmware(TempFile(".hex", ""));
            Assert.EndsWith("UpdateFirmware", ResultCodes());

            Clear();
            orion.InstallFirmware("/nonexistent/firmware.hex");
            Assert.Equal("FileNotFound", ResultCodes());
            // A missing file fails before any status is sent, and the version stays at the 1.20.3
            // held in the instrument file.
            Assert.Equal("", StatusCodes());
            Assert.True(orion.InstrumentConnected);
            Assert.Equal("1.20.3", new FlashEngineClass().GetInstrumentFirmwareVersion("4210057").ToString());
        }

        [Fact]
        public void DemoFirmwareUpdateRunsWithoutEngine()
        {
            Start(demo: true);

            orion.InstallFirmware(TempFile(".hex", "2.0.7\n"));

            Assert.Equal("OperationStarted FirmwareUpdating FirmwareUpdating", StatusCodes());
            // Demo mode sends eleven progress values, 0, 10, up to 100, and no result at all.
            Assert.Equal(Enumerable.Range(0, 11).Select(i => i * 10), Progress());
            Assert.Equal("", ResultCodes());
        }
    }
}
