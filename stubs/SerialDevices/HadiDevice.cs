// Stand-in for a HADI indicator (these machines have none), answering the commands of
// src/Meters/HADI.cs: its net reading, and a zero that it takes only while error checking is turned off
// with its prompt.
namespace SerialDevices
{
    public class HadiDevice : SerialDevice
    {
        public string SerialNumber = "H20417";
        public int Prompt = 4711;
        public double Load;
        public double Zero;
        public bool ErrorChecking = true;

        public HadiDevice(double load = 0) : base("\r")
        {
            Load = load;
        }

        protected override IEnumerable<string> Answer(string command)
        {
            if (command == "RS") return new[] { $"S:{SerialNumber}" };
            if (command == "GN") return new[] { $"N {Format(Load - Zero)}" };
            if (command == "CE") return new[] { $"CE{Prompt}" };
            if (command == "CS") return new[] { "CS", "OK" };
            var prompted = command.Length > 3 && command[2] == ' ' && command[3..] == Prompt.ToString();
            if (command.StartsWith("CE ") && prompted) ErrorChecking = !ErrorChecking;
            else if (command.StartsWith("SZ ") && prompted && !ErrorChecking) Zero = Load;
            else return command.StartsWith("CE ") || command.StartsWith("SZ ") ? new[] { "ERR" } : None;
            return new[] { "OK" };
        }
    }
}
