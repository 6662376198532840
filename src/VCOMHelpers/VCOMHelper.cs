using System.IO.Ports;

namespace VCOMHelpers
{
    public static class VCOMHelper
    {
        /// <summary>
        /// Extra port names, separated by Path.PathSeparator, for ports the system doesn't list (i.e. pseudo-terminals)
        /// </summary>
        private const string PortsVariable = "VCOM_PORTS";

        /// <summary>
        /// Gets a new closed port for each port that can be opened now
        /// </summary>
        public static List<SerialPort> GetAvailPorts()
        {
            var extraPorts = (Environment.GetEnvironmentVariable(PortsVariable) ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
            var ports = new List<SerialPort>();
            foreach (var name in SerialPort.GetPortNames().Concat(extraPorts).Distinct())
            {
                try
                {
                    using (var port = new SerialPort(name))
                    {
                        port.Open();
                    }
                    ports.Add(new SerialPort(name));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException)
                {
                    // in use or not there: not available
                }
            }
            return ports;
        }
    }
}
