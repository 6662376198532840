/*
 * Presents one channel of a wrapped meter as a meter in its own right. Most members forward
 * straight to the wrapped meter, while the serial number gains a channel suffix, Channels holds
 * only this channel, and calibration, reads and tare are pinned to this channel. Fatal errors
 * raised by the wrapped meter are re-raised from this object.
 */
using GeneralEventArg;

namespace Meters
{
    /// <summary>
    /// meter channel for child classes to handle individual channels of a meter
    /// </summary>
    public class MeterChannel : IMeters
    {
        //**************** DECLARATIONS *******************
        public IMeters meter;
        public event EventHandler<GeneralEventArgs>? FatalError;
        /// <summary>
        /// Reading appends the suffix, but writing stores the raw value, so meter "A1" on channel 2
        /// reads as "A1-Channel 2", and setting "B" then reads back "B-Channel 2".
        /// </summary>
        public string SerialNumber { get => meter.SerialNumber + $"-Channel {Channel}"; set => meter.SerialNumber = value; }
        public List<string> PossibleCals => meter.PossibleCals;
        public List<string> PossibleUnits => meter.PossibleUnits;
        public List<int> Channels => new List<int> { Channel };
        public int Channel { get; }
        public string ConnectionName => meter.ConnectionName;
        public string Name => meter.Name;
        /// <summary>
        /// Single throws unless exactly one entry in TypeList has the wrapped meter's exact runtime
        /// type.
        /// </summary>
        public bool StandardCapable => MeterTypes.TypeList.Single(x => x.Type == meter.GetType()).CalCapable;
        public double Readability { get => meter.Readability; set => meter.Readability = value; }

        public MeterChannel (IMeters meter, int channel)
        {
            this.meter = meter;
            Channel = channel;
            // The original sender is passed on, not this channel.
            meter.FatalError += (sender, e) => FatalError?.Invoke(sender, e);
        }

        public bool IsConnectionOpen()
        {
            return meter.IsConnectionOpen();
        }

        public bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            if (channel != Channel) throw new ArgumentException("Invalid cal channel");
            return meter.WriteCal(calType, serialNum, Channel, date, excite, unit, cap, mvVData, loadPonts);
        }

        public void ClosePort()
        {
            meter.ClosePort();
        }

        public List<string> GetSerialNumbers()
        {
            return meter.GetSerialNumbers();
        }

        public async Task<List<double>> ReadNetValueAsync(List<string>? units = null, List<int>? channels = null)
        {
            // Null or a one-item list holding this channel passes; an empty list fails on
            // channels[0] before the check.
            if (channels != null && (channels[0] != Channel || channels.Count > 1)) throw new ArgumentException("Invalid read channel");
            return await meter.ReadNetValueAsync(units, new List<int> { Channel });
        }

        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            // Unlike WriteCal and Tare, the channel argument goes through unchecked.
            meter.SetLimitSwitch(limitNo, channel, setPoint, resetPoint, NO, greaterThan);
        }

        public void SetSettingsForRun()
        {
            meter.SetSettingsForRun();
        }

        public void RestoreSettings()
        {
            meter.RestoreSettings();
        }

        public void Tare(int? channel = null)
        {
            // Null means this channel; any other value must match it.
            if (channel != null && (channel != Channel)) throw new ArgumentException("Invalid cal channel");
            meter.Tare(Channel);
        }

        /// <summary>
        /// dispose
        /// </summary>
        public void Dispose()
        {
            // Disposes the whole wrapped meter, not just this channel view.
            meter.Dispose();
        }
    }
}
