// Stand-in for an HBM DMP40 precision amplifier (these machines have none), answering the commands of
// src/Meters/HBM_DMP40.cs from the state it keeps: its reading and tare, auto-calibration, the unit and
// linearisation table written to it, its limit values, and whether control was returned.
namespace SerialDevices
{
    public class Dmp40Device : SerialDevice
    {
        public string SerialNumber = "DMP40-0815";
        public double Load;
        public double Tare;
        public bool AutoCal = true;
        public int InputRange = 2;
        public string Unit = "";
        public double[] Table = Array.Empty<double>();
        public Dictionary<int, int[]> Limits = new();
        public bool ControlReturned;

        public Dmp40Device(double load = 0) : base("\r\n")
        {
            Load = load;
        }

        protected override IEnumerable<string> Answer(string command)
        {
            ControlReturned = command == "DCL";
            if (command == "IDN?") return new[] { $"HBM,DMP40,{SerialNumber},P80" };
            if (command == "ACL?") return new[] { AutoCal ? "1" : "0" };
            if (command == "ACL0" || command == "ACL1")
            {
                AutoCal = command == "ACL1";
                return new[] { "0" };
            }
            if (command == "MSV? 2") return new[] { $"{Format(Load - Tare)},0" };
            if (command == "TAR") Tare = Load;
            else if (command.StartsWith("ENU 2,")) Unit = command[6..].Trim('"');
            else if (command == "LTB?") return new[] { string.Join(",", Table.Select(Format)) };
            else if (command.StartsWith("LTB ")) Table = command[4..].Split(',').Select(Parse).ToArray();
            else if (command == "ASA?0") return new[] { $"0,{InputRange}" };
            else if (command.StartsWith("LIV?"))
            {
                var number = int.Parse(command[4..].Split(',')[0]);
                return Limits.ContainsKey(number) ? new[] { $"{number}," + string.Join(",", Limits[number]) } : None;
            }
            else if (command.StartsWith("LIV"))
            {
                var values = command[3..].Split(',').Select(int.Parse).ToArray();
                Limits[values[0]] = values[1..];
            }
            return None;
        }
    }
}
