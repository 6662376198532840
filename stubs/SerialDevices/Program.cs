// Runs one stand-in device alone: prints its port name, then serves until stopped.
//   dotnet run --project stubs/SerialDevices -- M4215|DSC|DMP40|HADI|8508A [load ...]
using SerialDevices;

var values = args.Skip(1).Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
var value = values.FirstOrDefault();
using SerialDevice device = args.FirstOrDefault() switch
{
    "M4215" => new M4215Device(values),
    "DSC" => new DscDevice(value),
    "DMP40" => new Dmp40Device(value),
    "HADI" => new HadiDevice(value),
    "8508A" => new Fluke8508ADevice(value),
    _ => throw new ArgumentException("Name a device: M4215, DSC, DMP40, HADI or 8508A"),
};
Console.WriteLine(device.PortName);
Thread.Sleep(Timeout.Infinite);
