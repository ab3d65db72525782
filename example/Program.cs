// The host's part, played here with the stand-ins of stubs/: loads SmiCollector with an agent holding CPS, activates it,
// hands CPS the SMIs read from standard input (a trigger word and EAX EBX ECX EDX in hex, a line each) and prints
// what it collects.
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;
using Torritix.TechHub.Sdk.Common.Identifiers;

var cps = new CommonPlatformServicesPlugin();
var collector = new SmiCollector(new Agent(cps));
// Each change event drains the queue of its item, so Print shows only the SMIs that item received
// since it was last collected.
collector.DatatypeValueChanged += (_, e) =>
{
    Console.WriteLine($"DatatypeValueChanged: {e.DatatypeId} {e.ItemId}");
    Print(collector.Collect<SmiOccurrence>(e.ItemId));
};
await collector.ActivateAsync(typeof(SmiOccurrence));

while (Console.ReadLine() is { } line)
{
    var startTime = DateTimeOffset.UtcNow;
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    SmiEventArgs smi = words[0] switch
    {
        "wmi" => new SmiOverWmiEventArgs(),
        "ioctl" => new SmiOverIoctlEventArgs(),
        _ => new SmiEventArgs()
    };
    // Every word after the trigger is read as hex. A line needs four of them, and any after the
    // fourth are ignored.
    var registers = words.Skip(1).Select(word => Convert.ToUInt32(word, 16)).ToArray();
    (smi.Eax, smi.Ebx, smi.Ecx, smi.Edx) = (registers[0], registers[1], registers[2], registers[3]);
    (smi.StartTime, smi.EndTime) = (startTime, DateTimeOffset.UtcNow);
    cps.Report(smi);
}

// A change event is not raised for every queued SMI, so some can still wait here. Unspecified
// drains every queue.
Console.WriteLine("Still queued:");
Print(collector.Collect<SmiOccurrence>(ItemId.Unspecified));
await collector.DeactivateAsync(typeof(SmiOccurrence));

static void Print(IEnumerable<CollectionDatatypeItem<SmiOccurrence>> items)
{
    foreach (var (smi, itemId, _) in items)
    {
        Console.WriteLine($"  {itemId}: {smi.Name} | {smi.Command} | {smi.SubCommand} | {smi.Trigger} | " +
                          $"{smi.Duration.ToTimeSpan().TotalMilliseconds:N3}ms");
    }
}
