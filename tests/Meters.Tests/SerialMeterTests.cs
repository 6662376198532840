/*
 * Runs the DSC, HBM_DMP40, HADI and Fluke_8508A meters against device objects on a port, and each
 * test points VCOM_PORTS at the device before building the meter. A shared helper checks the
 * serial number, a reading in mV/V, a tare to zero and a refused reading. Further tests check the
 * DMP40 calibration table, its limit switch and run settings, and Fluke readings scaled by
 * excitation voltage. Each device's Replies table overrides the answer to one command, and the
 * tests use it to feed the meter failures.
 */
using System.Globalization;
using SerialDevices;
using Xunit;

namespace Meters.Tests
{
    /// <summary>
    /// Shares the VCOM_PORTS collection with the M4215 tests, so no two tests rewrite the variable
    /// at once.
    /// </summary>
    [Collection("VCOM_PORTS")]
    public class SerialMeterTests
    {
        private static readonly List<string> MilliVoltsPerVolt = new() { "mV/V" };

        /// <summary>
        /// After Tare the current load reads 0, and readCommand names the command whose reply is
        /// then replaced to check a refused reading.
        /// </summary>
        private static async Task FoundReadsAndTares(IMeters meter, SerialDevice device, string readCommand, string serialNumber, double value)
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma for the decimal point
            Assert.Equal(serialNumber, meter.SerialNumber);
            Assert.Equal(new List<double> { value }, await meter.ReadNetValueAsync(MilliVoltsPerVolt));
            meter.Tare();
            Assert.Equal(new List<double> { 0 }, await meter.ReadNetValueAsync(MilliVoltsPerVolt));
            await ReadingWithNoNumberFails(meter, device, readCommand);
        }

        private static async Task ReadingWithNoNumberFails(IMeters meter, SerialDevice device, string readCommand)
        {
            // A reply with no number must surface as IOException, and clearing Replies afterwards
            // gives later reads the device's own answers again.
            device.Replies[readCommand] = new[] { "OVERLOAD" };
            await Assert.ThrowsAsync<IOException>(() => meter.ReadNetValueAsync(MilliVoltsPerVolt));
            device.Replies.Clear();
        }

        [Fact]
        public async Task DscIsFoundReadAndTared()
        {
            using var device = StandIn.Serve(new DscDevice(1.25));
            using (var meter = new DSC(device.PortName))
            {
                // This meter is disposed before the next one opens the same port, so disposal must
                // release the port.
                await FoundReadsAndTares(meter, device, "!001:SYS?", "7A31C0", 1.25);
            }

            device.Replies["!001:SERH?"] = new[] { "+" }; // a DSC that holds no serial number
            using var unnamed = new DSC(device.PortName);
            Assert.Null(unnamed.SerialNumber);
        }

        [Fact]
        public async Task Dmp40IsFoundReadAndTared()
        {
            using var device = StandIn.Serve(new Dmp40Device(1.5));
            // With ACL? answered by a bare ?, construction is expected to fail with IOException.
            device.Replies["ACL?"] = new[] { "?" };
            Assert.Throws<IOException>(() => new HBM_DMP40(device.PortName));
            Assert.Equal(1, StandIn.OpenedBy(device.PortName)); // the stand-in's own end alone: the meter closed its port
            device.Replies.Clear();
            using var meter = new HBM_DMP40(device.PortName);

            await FoundReadsAndTares(meter, device, "MSV? 2", "DMP40-0815", 1.5);
            // The tare taken at 1.5 stays in force, so 1.75 reads 1.75 − 1.5 = 0.25.
            device.Load = 1.75;
            Assert.Equal(new List<double> { 0.25 }, await meter.ReadNetValueAsync(MilliVoltsPerVolt));
        }

        [Fact]
        public void Dmp40TakesALinearisationTableOfTwoToElevenPoints()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma for the decimal point
            using var device = StandIn.Serve(new Dmp40Device());
            using var meter = new HBM_DMP40(device.PortName);
            var date = new DateTime(2026, 12, 10);

            // The table is the point count followed by reading and load pairs, so three points
            // give 3, then 0 and 0, then 0.5 and 500, then 2 and 1000.
            Assert.True(meter.WriteCal("DEFAULT", "N/A", 0, date, 5, "mV/V", 2, new[] { 0, 0.5, 2.0 }, new[] { 0, 500.0, 1000.0 }));
            Assert.Equal(new[] { 3, 0, 0, 0.5, 500, 2, 1000.0 }, device.Table);
            Assert.Equal("mV/V", device.Unit);
            Assert.True(device.ControlReturned);
            // A single point, and a unit other than mV/V, are refused, and the table keeps the
            // seven values written before.
            Assert.False(meter.WriteCal("DEFAULT", "N/A", 0, date, 5, "mV/V", 2, new[] { 1.0 }, new[] { 500.0 }));
            Assert.False(meter.WriteCal("DEFAULT", "N/A", 0, date, 5, "lb", 2, new[] { 0, 1.0 }, new[] { 0, 500.0 }));
            Assert.Equal(7, device.Table.Length);
        }

        [Fact]
        public void Dmp40SetsALimitSwitchAndAutoCalibrationForARun()
        {
            using var device = StandIn.Serve(new Dmp40Device());
            // Not in a using block because the test disposes the meter itself and then checks the
            // connection.
            var meter = new HBM_DMP40(device.PortName);

            // Set point 1.25 and reset point 1.0 are stored as the same multiple: 1.25 × 1536000 =
            // 1920000 and 1.0 × 1536000 = 1536000.
            meter.SetLimitSwitch(1, 0, 1.25, 1.0, true);
            Assert.Equal(new[] { 1, 2, 1920000, 1536000 }, device.Limits[1]);
            // A run turns the device's auto-calibration off and RestoreSettings turns it back on;
            // Dispose then hands control back and closes the port.
            meter.SetSettingsForRun();
            Assert.False(device.AutoCal);
            meter.RestoreSettings();
            Assert.True(device.AutoCal);
            meter.Dispose();
            Assert.True(device.ControlReturned);
            Assert.False(meter.IsConnectionOpen());
        }

        [Fact]
        public async Task HadiIsFoundReadAndTared()
        {
            using var device = StandIn.Serve(new HadiDevice(2.5));
            using var meter = new HADI(device.PortName);

            await FoundReadsAndTares(meter, device, "GN", "H20417", 2.5);
            // By the end of the test the meter has switched the device's error checking on.
            Assert.True(device.ErrorChecking);
        }

        [Fact]
        public async Task Fluke8508AReadsMilliVoltsPerVoltOfTheExcitation()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma for the decimal point
            // A meter built before any Fluke device is served is expected to fail with
            // IOException.
            Assert.Throws<IOException>(() => new Fluke_8508A(true, 0));
            using var device = StandIn.Serve(new Fluke8508ADevice(0.01));
            using var meter = new Fluke_8508A(true, 5, device.PortName);

            Assert.Equal("958112", meter.SerialNumber);
            // Construction has set the device's resolution to 6.
            Assert.Equal(6, device.Resolution);
            // Tare takes 0.01 V as zero, so with 5 V excitation 0.0125 V reads (0.0125 − 0.01) / 5
            // = 0.0005 V/V, which is 0.5 mV/V.
            meter.Tare();
            device.Volts = 0.0125;
            Assert.Equal(0.5, (await meter.ReadNetValueAsync(MilliVoltsPerVolt))[0], 9);
            await ReadingWithNoNumberFails(meter, device, "X?");
        }
    }
}
