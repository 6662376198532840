// Stand-in for a DSC digital strain-gauge converter (these machines have none), answering at address 001
// the commands of src/Meters/Meters/DSC.cs from the raw value it measures and its zero.
namespace SerialDevices
{
    public class DscDevice : SerialDevice
    {
        public string SerialNumber = "7A31C0";
        public double Raw;
        public double Zero;

        public DscDevice(double raw = 0) : base("\r")
        {
            Raw = raw;
        }

        protected override IEnumerable<string> Answer(string command)
        {
            if (command == "!001:SERH?") return new[] { $"+ {SerialNumber}" };
            if (command == "!001:SYS?") return new[] { Format(Raw - Zero) };
            if (command == "!001:SRAW?") return new[] { Format(Raw) };
            if (!command.StartsWith("!001:SZ=")) return None;
            Zero = Parse(command[8..]);
            return new[] { "OK" };
        }
    }
}
