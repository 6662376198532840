// Creates a meter of the type named as MeterTypes.TypeList names it, reads it once in its first possible
// unit, tares it, reads it a few times more and prints the values.
//   dotnet run --project examples/ReadMeter -- <meter type> [port]
using Meters;

// Meters read through the caller's callback, and the camera, which only records, give no readings here.
var meterTypes = MeterTypes.TypeList.Where(x => x.Type.GetConstructor(new[] { typeof(string) }) != null
    && !typeof(IMeters_UI_Reading).IsAssignableFrom(x.Type) && x.Type != typeof(Camera)).ToList();
var type = meterTypes.FirstOrDefault(x => x.Name == args.FirstOrDefault()).Type;
if (type == null)
{
    Console.WriteLine("Name a meter type it can read: " + string.Join(", ", meterTypes.Select(x => x.Name)));
    return 1;
}
using var meter = (IMeters)Activator.CreateInstance(type, args.ElementAtOrDefault(1))!;
Console.WriteLine($"{meter.Name} {meter.SerialNumber} on {meter.ConnectionName}");
var units = new List<string> { meter.PossibleUnits.First() };
Console.WriteLine($"{string.Join(", ", await meter.ReadNetValueAsync(units))} {units[0]} before the tare");
meter.Tare();
for (int i = 0; i < 5; i++)
{
    Console.WriteLine($"{string.Join(", ", await meter.ReadNetValueAsync(units))} {units[0]}");
    await Task.Delay(200);
}
return 0;
