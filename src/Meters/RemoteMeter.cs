using GeneralEventArg;

namespace Meters
{
    /// <summary>
    /// class for handling remote meter lookup
    /// </summary>
    public class RemoteMeter : IMeters_UI_Reading
    {
        public static string _Name => "Remote Meter";

        private Func<string, string, Task<double>>? GetReading = null;

        public event EventHandler<GeneralEventArgs>? FatalError;

        public string Name => _Name;

        /// <summary>
        /// Port name of serial port, range of 1 to (65'535) [Do not use 15 and above]
        /// </summary>
        public string? ConnectionName { get; private set; }

        public string SerialNumber { get; set; } = "Remote Meter";

        /// <summary>
        /// Not used by remote meter
        /// </summary>
        public double Readability { get; set; } = 0.00001;

        /// <summary>
        /// Not used by remote meter
        /// </summary>
        public List<string> PossibleCals { get; } = new();

        /// <summary>
        /// Not used by remote meter
        /// </summary>
        public List<string> PossibleUnits { get; } = new();

        /// <summary>
        /// Not used by remote meter
        /// </summary>
        public List<int> Channels { get; } = new() { 0 };

        /// <summary>
        /// Constructor for the remote meter class
        /// </summary>
        /// <param name="connection">Port name (For remote, this is optional)</param>
        public RemoteMeter(string? connection = null)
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
        /// Does nothing in remote meter
        /// </summary>
        public void ClosePort()
        {

        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Always true in the remote meter
        /// </summary>
        public bool IsConnectionOpen()
        {
            return true;
        }

        /// <summary>
        /// Not used by remote meter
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
            if (GetReading is null) throw new NullReferenceException();
            var output = new List<double>() { await GetReading!(SerialNumber, SerialNumber) };
            return output;
        }

        /// <summary>
        /// Not used by remote meter
        /// </summary>
        public void SetLimitSwitch(int limitNo, int channel, double setPoint, double resetPoint, bool NO, bool greaterThan)
        {
            
        }

        /// <summary>
        /// Not used by remote meter
        /// </summary>
        public bool WriteCal(string calType, string serialNum, int channel, DateTime date, double excite, string unit, double cap, double[] mvVData, double[] loadPonts)
        {
            throw new NotSupportedException("Cannot write cal on manual meter");
        }

        /// <summary>
        /// Not used by remote meter
        /// </summary>
        public void Tare(int? channel = null)
        {
        }

        public void SetSettingsForRun()
        {
            
        }

        public void RestoreSettings()
        {
          
        }
    }
}
