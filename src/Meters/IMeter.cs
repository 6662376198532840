using GeneralEventArg;

namespace Meters
{
    public interface IMeters : IDisposable
    {
        /// <summary>
        /// a fatal error occurred related to the meter (i.e. can't communicate)
        /// </summary>
        public event EventHandler<GeneralEventArgs>? FatalError;

        // The serial number of the meter
        public string SerialNumber { get; set; }

        // The possible calibration types that can be discovered on the meter
        public List<string> PossibleCals { get; }

        // The possible units of measurement that can be read from the meter
        public List<string> PossibleUnits { get; }

        // The available channels of a meter
        public List<int> Channels { get; }

        // The port name of a meter
        public string? ConnectionName { get; }

        // The name of the meter type and make
        public string Name { get; }

        // The readability of a meter
        public double Readability { get; set; }

        /// <summary>
        /// Test if a meter is connected, providing it the same as it was opened with
        /// </summary>
        /// <returns></returns>
        bool IsConnectionOpen();

        /// <summary>
        /// Write a cal to a meter
        /// </summary>
        /// <param name="calType"></param>
        /// <param name="serialNum"></param>
        /// <param name="channel"></param>
        /// <param name="date"></param>
        /// <param name="excite"></param>
        /// <param name="unit"></param>
        /// <param name="cap"></param>
        /// <param name="mvVData"></param>
        /// <param name="loadPonts"></param>
        bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts);

        /// <summary>
        /// Close the required port
        /// </summary>
        void ClosePort();

        List<string> GetSerialNumbers();

        Task<List<double>> ReadNetValueAsync(List<string>? units = null, List<int>? channel = null);

        void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan);

        /// <summary>
        /// Set settings on meter
        /// </summary>
        void SetSettingsForRun();

        /// <summary>
        /// Restore settings to default settings
        /// </summary>
        void RestoreSettings();

        /// <summary>
        /// Tare the meter
        /// </summary>
        /// <param name="channel"></param>
        void Tare(int? channel = null);
    }

    // This interface can be implemented by Meter classes that require the addition call back method to get reading
    // from the calling UI thread to acutally get readings from the physical device
    // NOTE: This requires that the method is always thread safe
    public interface IMeters_UI_Reading : IMeters
    {
        /// <summary>
        /// Set up the method to get the readings from the calling UI method in another thread
        /// </summary>
        public void Initialize(Func<string, string, Task<double>> GetReadingFunction);
    }
}
