// Stand-in for an M4215 load-cell indicator (these machines have none), answering at address 001
// the commands of src/M4215/ from the state it keeps: loads, tares, display settings of channel A,
// limits, calibrations and the serial numbers of the sensors it holds.
namespace SerialDevices
{
    public class M4215Device : SerialDevice
    {
        public class Limit
        {
            public bool NormallyClosed;
            public int Channel;
            public double SetPoint;
            public bool GreaterThan;
            public double ResetPoint;
        }

        public class Calibration
        {
            public int Channel;
            public string Sensor = "";
            public string Date = "";
            public int Excitation;
            public string Unit = "";
            public double Capacity;
            public int PointCount = 1;
            public SortedDictionary<int, (double Load, double MilliVoltsPerVolt)> Points = new();
        }

        // what one lb is in each unit code: lb, kg, N, PSI (1 in²), MPa (1 in²), Klb, kN, t, mV/V (2 mV/V at 1000 lb)
        private static readonly double[] PerPound = { 1, 0.45359237, 4.4482216, 1, 0.0068947573, 0.001, 0.0044482216, 0.00045359237, 0.002 };
        private static readonly int[] CountsByValues = { 1, 2, 5, 10, 20 };

        public string SerialNumber = "421501";
        public bool TwoChannels = true;
        public double[] Load = new double[2];
        public double[] Tare = new double[2];

        public int Digits = 3;
        public int FilterType = 2;
        public int FilterLevel = 4;
        public int CountsBy = 2;
        public bool FilterWindow;

        public Dictionary<int, Limit> Limits = new();
        private Limit? PendingLimit;

        public List<string> Sensors = new() { "100001", "100002" };
        public List<Calibration> Calibrations = new();
        private Calibration? PendingCal;

        public M4215Device(params double[] load) : base("\r")
        {
            load.CopyTo(Load, 0);
        }

        protected override IEnumerable<string> Answer(string command)
        {
            if (!command.StartsWith("@001")) return None;
            var c = command[4..];
            if (c == "H") return new[] { $"@ 001 SYREVIA M4215 Serial # {SerialNumber}" };
            if (c == "?") return new[] { "@ 001 M4215", TwoChannels ? "Load A   Load B   " : "Load A   " };
            if (c == "DV") return DisplaySettings();
            if (c.StartsWith("DDA"))
            {
                Digits = int.Parse(c[3..]);
                return DisplaySettings()[..1];
            }
            if (c.StartsWith("DF"))
            {
                (FilterType, FilterLevel) = (c[2] - '0', int.Parse(c[3..]));
                return DisplaySettings()[1..2];
            }
            if (c.StartsWith("DCA"))
            {
                CountsBy = CountsByValues[int.Parse(c[3..])];
                return DisplaySettings()[2..3];
            }
            if (c.StartsWith("V") && c.Length > 3) return Read(c[1..3], c[3..^1]);
            if (c.StartsWith("R")) return TareChannels(c[1..]);
            if (c == "LE") return Cancel();
            if (c.StartsWith("L") && c.Length > 5) return SetupLimit(c[1] - '0', c[3], c[5..]);
            if (c == "SV") return SensorList();
            if (c == "CE") PendingCal = null;
            else if (c.StartsWith("C")) return Calibrate(c[1..]);
            return None;
        }

        private string[] DisplaySettings()
        {
            return new[]
            {
                $"Channel A shows {Digits} decimal digits",
                $"Filter is Type {(FilterType == 1 ? "I" : "II")} Level {FilterLevel}",
                $"Channel A counts by {CountsBy}",
                $"Filter Window A is {(FilterWindow ? "On" : "Off")}",
            };
        }

        private IEnumerable<string> Read(string channels, string units)
        {
            var read = channels switch { "00" => new[] { 0 }, "03" => new[] { 1 }, "50" => new[] { 0, 1 }, _ => new int[0] };
            if (read.Length == 0 || read.Length * 2 != units.Length || (read.Contains(1) && !TwoChannels)) return None;
            return new[] { string.Join("  ", read.Select((ch, i) =>
                $"Load {(char)('A' + ch)}  {Format((Load[ch] - Tare[ch]) * PerPound[int.Parse(units.Substring(i * 2, 2))])}")) };
        }

        private IEnumerable<string> TareChannels(string which)
        {
            var tared = new[] { 0, 1 }.Where(ch => which.Length == 7 && which[ch * 3] == '1').ToList();
            tared.ForEach(ch => Tare[ch] = Load[ch]);
            return tared.Count == 0 ? None : new[] { "@ 001 Reset - Tare " + string.Join(" ", tared.Select(ch => (char)('A' + ch))) };
        }

        private IEnumerable<string> Cancel()
        {
            PendingLimit = null;
            return new[] { "@ 001 Limiter Setup Canceled" };
        }

        private IEnumerable<string> SetupLimit(int number, char step, string value)
        {
            if (step == 'A')
            {
                PendingLimit = new Limit { NormallyClosed = value[0] == '1', Channel = value[2..4] == "03" ? 1 : 0 };
            }
            else if (PendingLimit == null)
            {
                return new[] { "@ 001 Limiter Setup Error" };
            }
            else if (step == 'B') PendingLimit.SetPoint = Parse(value.TrimEnd('#'));
            else if (step == 'C') PendingLimit.GreaterThan = value[0] == '>';
            else if (step == 'D')
            {
                PendingLimit.ResetPoint = Parse(value.TrimEnd('#'));
                Limits[number] = PendingLimit;
                PendingLimit = null;
                return new[] { $"@ 001 Lim {number} {(Limits[number].GreaterThan ? "GT" : "LT")} Enabled" };
            }
            return new[] { $"@ 001 Limiter Setup Command {step} - Ready for Command {(char)(step + 1)}" };
        }

        private IEnumerable<string> SensorList()
        {
            var held = Sensors.Select((sn, i) => $"S/N {sn} Channel {(char)('A' + i % 2)}")
                .Concat(Calibrations.Select(cal => $"S/N {cal.Sensor} Channel {(char)('A' + cal.Channel)} Cal Date {cal.Date}")).ToList();
            return Enumerable.Range(0, Math.Max(100, held.Count))
                .Select(i => $"@ 001 Sensor {i + 1} " + (i < held.Count ? held[i] : "empty"));
        }

        private IEnumerable<string> Calibrate(string c)
        {
            if (c.StartsWith("B1 "))
            {
                PendingCal = new Calibration { Channel = c[3] - '0', Sensor = c[4..].TrimEnd('#') };
                return new[] { $"@ 001 Sensor S/N {PendingCal.Sensor}" };
            }
            var cal = PendingCal;
            if (cal == null) return None;
            if (c.StartsWith("B2 "))
            {
                cal.Date = c[3..];
                return new[] { $"@ 001 Cal Date: {cal.Date}" };
            }
            if (c.StartsWith("B3 "))
            {
                (cal.Excitation, cal.Unit) = (c[3] == '0' ? 5 : 10, c[4..]);
                return new[] { $"@ 001 Excitation Voltage {cal.Excitation} V, Unit {cal.Unit}" };
            }
            if (c.StartsWith("B4 "))
            {
                cal.Capacity = Parse(c[3..].TrimEnd('#'));
                return new[] { $"@ 001 Cell Rating: {Format(cal.Capacity)}" };
            }
            if (c.StartsWith("V"))
            {
                cal.Points[1] = (cal.Capacity, Parse(c[1..].TrimEnd('#')));
                return Store();
            }
            if (c == "MV5" || c == "MVT")
            {
                cal.PointCount = c == "MV5" ? 5 : 10;
                return new[] { "@ 001 Ready for CMVM1 command" };
            }
            if (c == "MVM0") return Store();
            if (c.Length < 5) return None;
            var point = c[3] == 'T' ? 10 : c[3] - '0';
            if (c.StartsWith("MVM"))
            {
                cal.Points[point] = (Parse(c[5..].TrimEnd('#')), 0);
                return new[] { $"@ 001 Point {c[3]} Load - Ready for CMVV{c[3]} command" };
            }
            if (c.StartsWith("MVV") && cal.Points.ContainsKey(point))
            {
                cal.Points[point] = (cal.Points[point].Load, Parse(c[4..].TrimEnd('#')));
                return new[] { $"@ 001 Point {c[3]} mV/V - Ready for next command" };
            }
            return None;
        }

        private IEnumerable<string> Store()
        {
            var cal = PendingCal!;
            PendingCal = null;
            if (cal.Points.Count != cal.PointCount) return new[] { "@ 001 Calibration Canceled" };
            Calibrations.Add(cal);
            return new[] { "@ 001 Calibration Stored - Ready for Command" };
        }
    }
}
