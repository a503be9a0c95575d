/*
 * Checks the device fields that GetInstrumentInfo reports, the writing of service and warranty
 * dates, and the battery threshold. Each test edits the instrument file through Start's change
 * pairs and reads the fields from the last result.
 */
using System;
using Xunit;

namespace CalleRex.Tests
{
    public class InstrumentInfoTests : HostTest
    {
        [Fact]
        public void InstrumentInfoCarriesTheInstrumentsValues()
        {
            // Only v changes, from 3 to 6. The fields are not copied from the file as written: hz
            // 2 is reported as 0.5 and v 6 as 2.
            Start(changes: new[] { "<accuracy hz=\"2\" v=\"3\" />", "<accuracy hz=\"2\" v=\"6\" />" });

            Assert.True(orion.GetInstrumentInfo());

            Assert.Equal("Focus 50", Device("node_name"));
            Assert.Equal("4210057", Device("node_id"));
            Assert.Equal("421", Device("prefix"));
            Assert.Equal("0057", Device("number"));
            Assert.Equal("1234567", Device("serial_number"));
            Assert.Equal("F50 AL", Device("legacy_config"));
            Assert.Equal("F500", Device("model"));
            Assert.Equal("2027-06-30", Device("next_service_date"));
            Assert.Equal("2028-01-15", Device("warranty_date"));
            Assert.Equal("80", Device("battery_level"));
            Assert.Equal("true", Device("battery_ok"));
            Assert.Equal("0.5", Device("hz_accuracy"));
            Assert.Equal("2", Device("v_accuracy"));
            Assert.Equal("IMCS_NOT_CONFIGURED", Device("configured_state"));
        }

        [Fact]
        public void InstrumentInfoLeavesOutWhatTheInstrumentDoesNotHold()
        {
            // Zeroing this byte string empties warranty_date but leaves next_service_date. An hz
            // of 0 is reported as N/A. Without the battery element, the level is 0 and battery_ok
            // is false.
            Start(changes: new[]
            {
                "EC 07 01 0F", "00 00 00 00",
                "<accuracy hz=\"2\" v=\"3\" />", "<accuracy hz=\"0\" v=\"3\" />",
                "<battery level=\"80\" />", ""
            });

            Assert.True(orion.GetInstrumentInfo());

            Assert.Equal("2027-06-30", Device("next_service_date"));
            Assert.Equal("", Device("warranty_date"));
            Assert.Equal("N/A", Device("hz_accuracy"));
            Assert.Equal("0", Device("battery_level"));
            Assert.Equal("false", Device("battery_ok"));
        }

        [Fact]
        public void NextServiceDateIsWrittenToTheInstrument()
        {
            Start();

            Assert.True(orion.SetNextServiceDate(new DateTime(2029, 3, 4)));
            Assert.EndsWith("Success", ResultCodes());

            // The date is read back from the instrument through a fresh info report, not from the
            // result of the set call.
            orion.GetInstrumentInfo();
            Assert.Equal("2029-03-04", Device("next_service_date"));
        }

        [Fact]
        public void WarrantyDateIsWrittenToTheInstrument()
        {
            Start();

            Assert.True(orion.SetWarrantyDate(new DateTime(2030, 11, 2)));
            Assert.EndsWith("Success", ResultCodes());

            orion.GetInstrumentInfo();
            Assert.Equal("2030-11-02", Device("warranty_date"));
        }

        [Fact]
        public void RefusedDateWriteGivesUnknown()
        {
            // Removing the warrantyDate variable makes the instrument refuse the write. The call
            // then returns false and the last code is Unknown.
            Start(changes: new[] { "<variable name=\"warrantyDate\" type=\"bytes\">EC 07 01 0F</variable>", "" });

            Assert.False(orion.SetWarrantyDate(new DateTime(2030, 11, 2)));
            Assert.EndsWith("Unknown", ResultCodes());
        }

        [Fact]
        public void DemoModeWritesTheDateStraightToTheDriver()
        {
            // Demo mode stores the date in the driver, so the later info report returns it.
            Start(demo: true);

            Assert.True(orion.SetNextServiceDate(new DateTime(2029, 3, 4)));

            orion.GetInstrumentInfo();
            Assert.Equal("2029-03-04", Device("next_service_date"));
        }

        [Fact]
        public void BatteryIsOkFromLevelFifty()
        {
            // The threshold includes 50: level 50 passes and 49 fails. Each Start builds a new
            // instance, which needs its own Connect before the check.
            Start(changes: new[] { "level=\"80\"", "level=\"50\"" });
            orion.Connect();
            Assert.True(orion.IsBatteryOk());

            Start(changes: new[] { "level=\"80\"", "level=\"49\"" });
            orion.Connect();
            Assert.False(orion.IsBatteryOk());
        }
    }
}
