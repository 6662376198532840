/*
 * Implements IMeters without any device. It always reports an open connection, one channel
 * numbered 0 and a reading of zero, while the tare, limit-switch, calibration and settings calls
 * do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Meters
{
    public class DummyMeter : IMeters
    {
        /// <summary>
        /// Declared for the interface but never raised here.
        /// </summary>
        public event EventHandler<GeneralEventArg.GeneralEventArgs> FatalError;
        public string SerialNumber { get; set; } = "Demo";
        public List<string> PossibleCals { get; set; } = new();
        public List<string> PossibleUnits { get; set; } = new(){
            "lb",
            "kg",
            "N",
            "PSI",
            "MPa",
            "Klb",
            "kN",
            "t"
        };
        /// <summary>
        /// Matches the single zero value that ReadNetValueAsync returns.
        /// </summary>
        public List<int> Channels { get; set; } = new() { 0 };
        public string ConnectionName { get; set; } = "";
        public string Name { get; set; } = "DummyMeter";
        public double Readability { get; set; } = 0.00001;

        public DummyMeter()
        {
        }

        public void ClosePort()
        {
        }

        public void Dispose()
        {
        }

        public bool IsConnectionOpen()
        {
            return true;
        }

        public List<string> GetSerialNumbers()
        {
            return new() { "Demo" };
        }

        /// <summary>
        /// Has no await, so it completes synchronously, and it returns one zero whatever units and
        /// channels are requested.
        /// </summary>
        public async Task<List<double>> ReadNetValueAsync(List<string> units = null, List<int> channel = null)
        {
            return new() { 0 };
        }

        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
        }

        public void Tare(int? channel = null)
        {

        }

        /// <summary>
        /// Always reports failure, and no calibration data is stored.
        /// </summary>
        public bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            return false;
        }
        public void SetSettingsForRun()
        {

        }
        public void RestoreSettings()
        {

        }
    }
}
