// Reads parameter descriptions with SoldaLin, then writes and reads them on a CANopen node
// through CANLib: dotnet run --project example -- example/parameters.xml 5 Name=value ...
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SoldaLin;

// args[0] is the XML path; XmlSerializer expects the root element ArrayOfParameterDescription, its
// default name for a ParameterDescription array.
ParameterDescription[] parameters;
using (var file = File.OpenRead(args[0]))
    parameters = (ParameterDescription[])new XmlSerializer(typeof(ParameterDescription[])).Deserialize(file);

foreach (ParameterDescription p in parameters)
{
    Console.WriteLine($"{p.Name}: address {p.Address}, access level {p.AccessLevel}, read {p.Read}, write {p.Write}, " +
        $"scale {p.Scale}, units {p.Units}, fault indicator {p.FaultIndicator}");
    // The lifted comparison is false when BitField is null, so a missing list and an empty one
    // both skip this line.
    if (p.BitField?.Count > 0)
        Console.WriteLine("  bits: " + string.Join(", ", p.BitField));
    if (p.WatchdogValues != null)
        Console.WriteLine($"  watchdog on {p.WatchdogValues.OnValue}, off {p.WatchdogValues.OffValue}");
    Console.WriteLine("  " + p.Description);
}

uint node = uint.Parse(args[1]);
int sent = 0, received = 0;
using var can = new CANLib.CANLib();
// The event fires once per byte, so these count bytes, not frames, split by the txByte direction.
can.CANCommEvent += (sender, e) =>
{
    if (((CANLib.CANLib.CANCommEventArgs)e).txByte)
        sent++;
    else
        received++;
};

// The program exits with code 1 before any node access when the channel cannot be opened.
if (!can.Initialize())
{
    Console.WriteLine("The CAN channel is not available.");
    return 1;
}
// SDO replies come from 0x580 plus the node number, so node 5 is heard on 0x585.
can.FilterMessageID(0x580 + (int)node);

foreach (string assignment in args.Skip(2))
{
    // With a limit of two parts, "Speed=1=2" gives the value "1=2", which then fails
    // short.TryParse, and text with no '=' gives a single part, reported as ''.
    string[] parts = assignment.Split('=', 2);
    ParameterDescription p = parameters.FirstOrDefault(x => x.Name == parts[0]);
    if (p == null)
        Console.WriteLine($"{parts[0]}: no such parameter in {args[0]}");
    else if (!p.Write)
        Console.WriteLine($"{p.Name}: not writable");
    else if (parts.Length < 2 || !short.TryParse(parts[1], out short value))
        Console.WriteLine($"{p.Name}: '{(parts.Length < 2 ? "" : parts[1])}' is not a number");
    else
        Console.WriteLine($"{p.Name} = {value}: " + (can.SendSDOData(node, p.Address, 0, value) ? "node answered" : "no answer"));
}

// Reads run after all writes, so a value just written shows up here.
foreach (ParameterDescription p in parameters.Where(x => x.Read))
{
    if (can.GetSDOData(node, p.Address, 0, out short data))
        Console.WriteLine($"{p.Name} reads {data} {p.Units}");
    else
        Console.WriteLine($"{p.Name}: no reply");
}

Console.WriteLine($"Bytes sent: {sent}, received: {received}");
return 0;
