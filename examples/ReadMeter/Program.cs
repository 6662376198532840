// Creates a meter of the type named as MeterTypes.TypeList names it, tares it, reads it a few times
// in its first possible unit and prints the values.
//   dotnet run --project examples/ReadMeter -- <meter type> [port]
using Meters;

var meterTypes = MeterTypes.TypeList.Where(x => x.Type.GetConstructor(new[] { typeof(string) }) != null).ToList();
var type = meterTypes.FirstOrDefault(x => x.Name == args.FirstOrDefault()).Type;
if (type == null)
{
    Console.WriteLine("Name a meter type that takes its connection alone: " + string.Join(", ", meterTypes.Select(x => x.Name)));
    return 1;
}
using var meter = (IMeters)Activator.CreateInstance(type, args.ElementAtOrDefault(1))!;
Console.WriteLine($"{meter.Name} {meter.SerialNumber} on {meter.ConnectionName}");
meter.Tare();
var units = new List<string> { meter.PossibleUnits.First() };
for (int i = 0; i < 5; i++)
{
    Console.WriteLine($"{string.Join(", ", await meter.ReadNetValueAsync(units))} {units[0]}");
    await Task.Delay(200);
}
return 0;
