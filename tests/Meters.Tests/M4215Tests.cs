/*
 * Exercises the M4215 meter class against an M4215Device object on a port, checking discovery
 * through VCOM_PORTS, per-channel reads with unit conversion, taring, limit switches, calibration
 * writes, run settings and error events. Each test first points VCOM_PORTS at the device through
 * StandIn.Serve and then builds the meter on that port, so the device has to exist before the
 * meter. Assertions read the device object's recorded state, such as Limits, Calibrations, Load
 * and the display settings, to see what the meter sent. MeterChannel is checked as a wrapper that
 * lets one channel act as a meter of its own.
 */
using System.Globalization;
using GeneralEventArg;
using SerialDevices;
using Xunit;

namespace Meters.Tests
{
    /// <summary>
    /// Tests that set the process-wide VCOM_PORTS variable share this xUnit collection, which runs
    /// them one at a time, so no test can repoint the variable while another is searching it.
    /// </summary>
    [Collection("VCOM_PORTS")]
    public class M4215Tests
    {
        private static readonly List<string> TwoUnits = new() { "lb", "kg" };

        [Fact]
        public void FoundWithItsSerialNumberAndChannels()
        {
            using var device = new M4215Device();
            // The first entry names a path with no port behind it, so the parameterless
            // constructor below must skip a failing candidate and go on to the device's port,
            // which ConnectionName then reports.
            Environment.SetEnvironmentVariable("VCOM_PORTS", "/dev/no-such-port" + Path.PathSeparator + device.PortName);
            using var meter = new M4215();

            Assert.Equal("421501", meter.SerialNumber);
            Assert.Equal(new List<int> { 0, 1 }, meter.Channels);
            Assert.Equal(device.PortName, meter.ConnectionName);
        }

        [Fact]
        public void NotFoundWhereNoM4215Answers()
        {
            using (var other = StandIn.Serve(new DscDevice()))
            {
                // A DSC device answers on the port but not as an M4215, and construction is
                // expected to fail with IOException; an M4215Device with FilterWindow set is
                // expected to fail with ApplicationException instead.
                Assert.Throws<IOException>(() => new M4215(other.PortName));
            }
            using var device = StandIn.Serve(new M4215Device { FilterWindow = true });
            Assert.Throws<ApplicationException>(() => new M4215(device.PortName));
            Assert.Equal(1, StandIn.OpenedBy(device.PortName)); // the stand-in's own end alone: the meter closed its port
        }

        [Fact]
        public async Task ReadsEachChannelInItsUnit()
        {
            // Passing under this culture shows the meter reads the device's numbers the same way
            // whatever the current culture's decimal separator is.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma for the decimal point
            using var device = StandIn.Serve(new M4215Device(100, 50));
            using var meter = new M4215(device.PortName);

            // Units pair with channels by position, so channel 1 carries 50 lb, which in kg is 50
            // × 0.45359237 = 22.6796 after rounding to four places.
            var values = await meter.ReadNetValueAsync(TwoUnits, new() { 0, 1 });
            Assert.Equal(new[] { 100, 22.6796 }, values.Select(x => Math.Round(x, 4)));
            // Six reads run at once, alternating channels 0 and 1, and each must get its own
            // channel's value back, so concurrent requests on the one port must not receive each
            // other's replies.
            var reads = await Task.WhenAll(Enumerable.Range(0, 6).Select(i => meter.ReadNetValueAsync(new() { "lb" }, new() { i % 2 })));
            Assert.Equal(new[] { 100, 50, 100, 50, 100, 50.0 }, reads.Select(x => x.Single()));
            // Channel 2 lies outside the meter's channels 0 and 1, and the next call pairs two
            // units with one channel; both are refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => meter.ReadNetValueAsync(new() { "lb" }, new() { 2 }));
            await Assert.ThrowsAsync<ArgumentException>(() => meter.ReadNetValueAsync(TwoUnits, new() { 0 }));
        }

        [Fact]
        public async Task TareZeroesTheChannelTaredOrBoth()
        {
            using var device = StandIn.Serve(new M4215Device(100, 50));
            using var meter = new M4215(device.PortName);

            // Tare(1) takes channel 1's load of 50 as zero, so raising it to 60 reads 10 while
            // channel 0 keeps its 100; Tare() with no channel then zeroes both.
            meter.Tare(1);
            device.Load[1] = 60;
            Assert.Equal(new List<double> { 100, 10 }, await meter.ReadNetValueAsync(new() { "lb", "lb" }, new() { 0, 1 }));
            meter.Tare();
            Assert.Equal(new List<double> { 0, 0 }, await meter.ReadNetValueAsync(new() { "lb", "lb" }, new() { 0, 1 }));
        }

        [Fact]
        public void SetsALimitSwitch()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma for the decimal point
            using var device = StandIn.Serve(new M4215Device());
            using var meter = new M4215(device.PortName);

            // Limits is keyed by the first argument, and the expected tuple shows where each of
            // the other arguments lands on the device, with the channel argument 2 recorded as
            // channel 1.
            meter.SetLimitSwitch(1, 2, 150.5, 120, false, true);
            var limit = device.Limits[1];
            Assert.Equal((true, 1, 150.5, true, 120.0), (limit.NormallyClosed, limit.Channel, limit.SetPoint, limit.GreaterThan, limit.ResetPoint));
            // A switch request the device rejects surfaces as IOException, and no entry for switch
            // 2 is recorded.
            Assert.Throws<IOException>(() => meter.SetLimitSwitch(2, 0, 10, 5, true, false));
            Assert.False(device.Limits.ContainsKey(2));
        }

        [Fact]
        public void WritesOneFiveAndTenPointCalibrations()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma for the decimal point
            using var device = StandIn.Serve(new M4215Device());
            using var meter = new M4215(device.PortName);
            var date = new DateTime(2026, 12, 10);
            // Points(count, step) gives step, 2·step, and so on up to count·step; Points(5, 0.4)
            // is 0.4, 0.8, 1.2, 1.6, 2.0.
            double[] Points(int count, double step) => Enumerable.Range(1, count).Select(i => i * step).ToArray();

            Assert.True(meter.WriteCal("ONE POINT", "200001", 0, date, 10, "lb", 1000, new[] { 2.0 }, new[] { 1000.0 }));
            Assert.True(meter.WriteCal("FIVE POINTS", "200005", 1, date, 5, "kN", 50, Points(5, 0.4), Points(5, 10)));
            Assert.True(meter.WriteCal("TEN POINTS", "200010", 0, date, 10, "kg", 500, Points(10, 0.2), Points(10, 50)));
            // Four points under a five-point name, and an excitation of 12 where the accepted
            // writes used 10 or 5, are refused with false and leave no calibration behind.
            Assert.False(meter.WriteCal("FIVE POINTS", "200011", 0, date, 10, "lb", 1000, Points(4, 0.5), Points(4, 250)));
            Assert.False(meter.WriteCal("ONE POINT", "200012", 0, date, 12, "lb", 1000, new[] { 2.0 }, new[] { 1000.0 }));

            // Index 2 is the third calibration recorded, the ten-point one, since the refused
            // writes added none; its points are keyed from 1 and pair each load with its reading,
            // so point 10 is 10 × 50 = 500 against 10 × 0.2 = 2.0, and the date is expected as
            // month, day and two-digit year.
            var ten = device.Calibrations[2];
            Assert.Equal(("200010", 0, "121026", 10, "01", 500.0), (ten.Sensor, ten.Channel, ten.Date, ten.Excitation, ten.Unit, ten.Capacity));
            Assert.Equal((500.0, 2.0), ten.Points[10]);
            Assert.Equal((50.0, 0.2), ten.Points[1]);
            // Serial numbers 100001 and 100002 are already held by the device, the three accepted
            // sensors follow them, and the refused ones are absent.
            Assert.Equal(new List<string> { "100001", "100002", "200001", "200005", "200010" }, meter.GetSerialNumbers());

            // a device that reports several lines before it is ready, and as many before it cancels the calibration
            var progress = Enumerable.Repeat("@ 001 Working", 6).ToArray();
            // The meter must read past six progress lines to find the ready reply for these two
            // commands, and the cancel reply set for @001CMVM0 makes each following write return
            // false.
            device.Replies["@001CMV5"] = device.Replies["@001CMVT"] = progress.Append("@ 001 Ready for CMVM1 command").ToArray();
            device.Replies["@001CMVM0"] = progress.Append("@ 001 Calibration Canceled").ToArray();
            Assert.False(meter.WriteCal("FIVE POINTS", "200013", 1, date, 5, "kN", 50, Points(5, 0.4), Points(5, 10)));
            Assert.False(meter.WriteCal("TEN POINTS", "200014", 0, date, 10, "kg", 500, Points(10, 0.2), Points(10, 50)));
        }

        [Fact]
        public void AppliesTheRunsDisplaySettingsAndRestoresThem()
        {
            using var device = StandIn.Serve(new M4215Device { Digits = 5 });
            // Not in a using block because the test disposes the meter itself and then checks its
            // state.
            var meter = new M4215(device.PortName);

            // A run sets filter type, filter level and counts-by to 1 and leaves Digits alone, and
            // RestoreSettings puts back the device's earlier 2, 4 and 2.
            meter.SetSettingsForRun();
            Assert.Equal((5, 1, 1, 1), (device.Digits, device.FilterType, device.FilterLevel, device.CountsBy));
            meter.RestoreSettings();
            Assert.Equal((5, 2, 4, 2), (device.Digits, device.FilterType, device.FilterLevel, device.CountsBy));
            meter.SetSettingsForRun();
            // Disposing while run settings are applied restores them as well and closes the
            // connection.
            meter.Dispose();
            Assert.Equal((5, 2, 4, 2), (device.Digits, device.FilterType, device.FilterLevel, device.CountsBy));
            Assert.False(meter.IsConnectionOpen());
        }

        [Fact]
        public async Task TellsItsCallerWhenTheMeterStopsAnswering()
        {
            using var device = StandIn.Serve(new M4215Device());
            using var meter = new M4215(device.PortName);
            var told = new List<string>();
            // FatalError is expected first on the meter and then on a MeterChannel built over it,
            // each carrying the IOException's message.
            meter.FatalError += (sender, e) => told.Add("meter: " + e);
            var channel = new MeterChannel(meter, 0);
            channel.FatalError += (sender, e) => told.Add("channel: " + e);

            device.Silent = true;
            var error = await Assert.ThrowsAsync<IOException>(() => meter.ReadNetValueAsync(new() { "lb" }));
            // Answering is switched back on before the meter is disposed at the end of the test,
            // since disposal restores settings on the device as the settings test shows.
            device.Silent = false;
            Assert.Equal(new List<string> { "meter: " + error.Message, "channel: " + error.Message }, told);
        }

        [Fact]
        public async Task OneChannelActsAsAMeterOfItsOwn()
        {
            using var device = StandIn.Serve(new M4215Device(100, 50));
            using var meter = new M4215(device.PortName);
            // A MeterChannel over channel 1 tares and reads that channel alone, so 70 − 50 reads
            // 20 while channel 0 still reads 100 through the meter.
            var channel = new MeterChannel(meter, 1);

            channel.Tare();
            device.Load[1] = 70;
            Assert.Equal(new List<double> { 20 }, await channel.ReadNetValueAsync(new() { "lb" }));
            Assert.Equal(new List<double> { 100 }, await meter.ReadNetValueAsync(new() { "lb" }, new() { 0 }));
            // Its serial number is the meter's with the channel appended, and it refuses any
            // explicit channel argument, even 0, with ArgumentException.
            Assert.Equal("421501-Channel 1", channel.SerialNumber);
            Assert.True(channel.StandardCapable);
            Assert.Throws<ArgumentException>(() => channel.Tare(0));
            await Assert.ThrowsAsync<ArgumentException>(() => channel.ReadNetValueAsync(new() { "lb" }, new() { 0 }));
        }
    }
}
