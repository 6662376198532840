// Stand-in for a Fluke 8508A reference multimeter (these machines have none), answering the commands of
// src/Meters/Fluke8508A.cs: the volts it measures, in the number of digits that the resolution set gives.
namespace SerialDevices
{
    public class Fluke8508ADevice : SerialDevice
    {
        public string SerialNumber = "958112";
        public double Volts;
        public int Resolution = 7;

        public Fluke8508ADevice(double volts = 0) : base("\n")
        {
            Volts = volts;
        }

        protected override IEnumerable<string> Answer(string command)
        {
            if (command == "*IDN?") return new[] { $"Fluke,8508A,{SerialNumber},1.08" };
            if (command == "X?")
            {
                var digits = new string('0', Resolution - 2);
                return new[] { (Volts * 1000).ToString($"+000.{digits};-000.{digits}", Invariant) + "E-03" };
            }
            if (command.StartsWith("DCV ") && command.Contains(",RESL")) Resolution = command[(command.IndexOf(",RESL") + 5)] - '0';
            return None;
        }
    }
}
