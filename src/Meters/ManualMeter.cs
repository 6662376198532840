using GeneralEventArg;

namespace Meters
{
    /// <summary>
    /// class for handling manual meter lookup
    /// </summary>
    public partial class ManualMeter : IMeters_UI_Reading
    {
        public static string _Name => "Manual Entry";

        private Func<string, string, Task<double>>? GetReading = null;

        public event EventHandler<GeneralEventArgs>? FatalError;

        public string Name => _Name;

        /// <summary>
        /// Port name of serial port, range of 1 to (65'535) [Do not use 15 and above]
        /// </summary>
        public string? ConnectionName { get; private set; }

        public string SerialNumber { get; set; } = "Manual Entry";

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public double Readability { get; set; } = 0.00001;

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public List<string> PossibleCals { get; } = new();

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public List<string> PossibleUnits { get; } = new();

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public List<int> Channels { get; } = new() { 0 };

        /// <summary>
        /// Constructor for the manual meter class
        /// </summary>
        /// <param name="connection">Port name (For manual, this is optional)</param>
        public ManualMeter(string? connection = null)
        {
            ConnectionName = connection;
        }


        /// <summary>
        /// Set up the method to get the readings from the calling UI method in another thread
        /// </summary>
        public void Initialize(Func<string, string, Task<double>> getReading)
        {
            GetReading = getReading;
        }

        /// <summary>
        /// Does nothing in manual meter
        /// </summary>
        public void ClosePort()
        {

        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Always true in the manual meter
        /// </summary>
        public bool IsConnectionOpen()
        {
            return true;
        }

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public List<string> GetSerialNumbers()
        {
            return new List<string>();
        }

        /// <summary>
        /// Gets the value from the UI thread
        /// </summary>
        public async Task<List<double>> ReadNetValueAsync(List<string>? units = null, List<int>? channel = null)
        {
            var output = new List<double>() { await GetReading!(SerialNumber, SerialNumber) };
            return output;
        }

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            throw new NotSupportedException("Cannot set limit switches on manual meter");
        }

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            throw new NotSupportedException("Cannot write cal on manual meter");
        }

        /// <summary>
        /// Not used by manual meter
        /// </summary>
        public void Tare(int? channel = null)
        {
        }
    }
}
