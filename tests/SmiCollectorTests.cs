using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests;

public class SmiCollectorTests
{
    /// <summary>
    /// xUnit makes a new instance of this class for every test, so `_cps` and `_changes` start
    /// fresh each time.
    /// </summary>
    private readonly CommonPlatformServicesPlugin _cps = new();
    private readonly List<DatatypeValueChangedArg> _changes = new();

    /// <summary>
    /// The handler is attached before activation, so every change the collector raises afterwards
    /// lands in `_changes`, in the order raised.
    /// </summary>
    private async Task<SmiCollector> ActivateAsync(Agent agent)
    {
        var collector = new SmiCollector(agent);
        collector.DatatypeValueChanged += (_, e) => _changes.Add(e);
        await collector.ActivateAsync(typeof(SmiOccurrence));
        return collector;
    }

    /// <summary>
    /// Without a `smi` argument the event is a WMI one, so the trigger is Wmi and item ids end in
    /// `_Wmi`. Only Eax and Ebx are set; Ecx, Edx and the times keep their defaults. A passed-in
    /// `smi` is modified in place.
    /// </summary>
    private void Report(uint eax, uint ebx, SmiEventArgs? smi = null)
    {
        smi ??= new SmiOverWmiEventArgs();
        (smi.Eax, smi.Ebx) = (eax, ebx);
        _cps.Report(smi);
    }

    [Fact]
    public async Task SmiIsDecodedQueuedUnderItsItemIdAndCollected()
    {
        var collector = await ActivateAsync(new Agent(_cps));
        Report(0x21A3, 0x0900);

        var change = Assert.Single(_changes);
        // The item id joins Name, Command without spaces, SubCommand and Trigger with underscores:
        // "LegacyDiags" + "GetBatteryInfo-Voltage" + "Battery_Primary" + "Wmi".
        var itemId = new ItemId("LegacyDiags_GetBatteryInfo-Voltage_Battery_Primary_Wmi");
        Assert.Equal(new SmiOccurrence().Metadata.DatatypeId, change.DatatypeId);
        Assert.Equal(itemId, change.ItemId);
        var smi = Assert.Single(collector.Collect<SmiOccurrence>(itemId)).Value;
        Assert.Equal(("LegacyDiags", "Get Battery Info - Voltage", "Battery_Primary", SmiTrigger.Wmi, 0x21A3u, 0x0900u),
            (smi.Name, smi.Command, smi.SubCommand, smi.Trigger, smi.Eax, smi.Ebx));
        Assert.Equal(1006409484, smi.Key);
        // The signature repeats the occurrence's decoded fields and registers, Key included.
        Assert.Equal((smi.Name, smi.Command, smi.SubCommand, smi.Trigger, smi.Eax, smi.Ebx, smi.Key),
            (smi.Signature.Name, smi.Signature.Command, smi.Signature.SubCommand, smi.Signature.Trigger,
                smi.Signature.Eax, smi.Signature.Ebx, smi.Signature.Key));
        // The first Collect dequeued the item, so the same id now yields nothing. An id that was
        // never reported yields nothing either; its empty SubCommand leaves "__" in the id.
        Assert.Empty(collector.Collect<SmiOccurrence>(itemId));
        Assert.Empty(collector.Collect<SmiOccurrence>(new ItemId("LegacyDiags_RevisionCheck__Wmi")));
    }

    [Fact]
    public async Task CollectingAnIdThatIsNotSpecificEmptiesEveryQueue()
    {
        var collector = await ActivateAsync(new Agent(_cps));
        Report(0xFEA3, 0);
        Report(0xF0A3, 0);

        // The items come back in report order, across both item ids.
        Assert.Equal(["LegacyDiags_RevisionCheck__Wmi", "LegacyDiags_FunctionSupportedCheck__Wmi"],
            collector.Collect<SmiOccurrence>(ItemId.Unspecified).Select(i => i.ItemId.Value));
        Assert.Empty(collector.Collect<SmiOccurrence>(ItemId.Unspecified));
    }

    [Fact]
    public async Task DeactivatedCollectorQueuesNoSmi()
    {
        var collector = await ActivateAsync(new Agent(_cps));
        // After deactivation, a reported SMI raises no change and queues nothing.
        await collector.DeactivateAsync(typeof(SmiOccurrence));
        Report(0xFEA3, 0);

        Assert.Empty(_changes);
        Assert.Empty(collector.Collect<SmiOccurrence>(ItemId.Unspecified));
    }

    [Fact]
    public async Task ActivatingWithNoCpsNeitherThrowsNorSubscribes()
    {
        // This agent finds no CPS, so activation must finish quietly and later reports reach no
        // subscriber.
        var collector = await ActivateAsync(new Agent());
        Report(0xFEA3, 0);

        Assert.Empty(_changes);
        Assert.Empty(collector.Collect<SmiOccurrence>(ItemId.Unspecified));
    }

    [Theory]
    [InlineData(0x21A4u, 0x0900u, "Unknown", "Unknown", "Unknown")]
    [InlineData(0x12A3u, 0x0101u, "LegacyDiags", "Start/Stop Temperature Zone Trending", "Start")]
    [InlineData(0x12A3u, 0x0001u, "LegacyDiags", "Start/Stop Temperature Zone Trending", "Stop")]
    [InlineData(0x21A3u, 0x6300u, "LegacyDiags", "Get Battery Info - Unknown", "Battery_Primary")]
    public async Task RegistersDecodeIntoNameCommandAndSubCommand(uint eax, uint ebx, string name, string command, string subCommand)
    {
        var collector = await ActivateAsync(new Agent(_cps));
        Report(eax, ebx);

        var smi = Assert.Single(collector.Collect<SmiOccurrence>(ItemId.Unspecified)).Value;
        Assert.Equal((name, command, subCommand), (smi.Name, smi.Command, smi.SubCommand));
    }

    /// <summary>
    /// The trigger depends on the run-time type of the event args; a plain SmiEventArgs gives
    /// Unknown. The trigger name also ends the item id, for example
    /// "LegacyDiags_RevisionCheck__Ioctl".
    /// </summary>
    public static TheoryData<SmiEventArgs, SmiTrigger> Triggers => new()
    {
        { new SmiOverWmiEventArgs(), SmiTrigger.Wmi },
        { new SmiOverIoctlEventArgs(), SmiTrigger.Ioctl },
        { new SmiEventArgs(), SmiTrigger.Unknown }
    };

    [Theory]
    [MemberData(nameof(Triggers))]
    public async Task TriggerComesFromTheKindOfEvent(SmiEventArgs smi, SmiTrigger trigger)
    {
        var collector = await ActivateAsync(new Agent(_cps));
        Report(0xFEA3, 0, smi);

        var item = Assert.Single(collector.Collect<SmiOccurrence>(ItemId.Unspecified));
        Assert.Equal((trigger, $"LegacyDiags_RevisionCheck__{trigger}"), (item.Value.Trigger, item.ItemId.Value));
    }

    [Fact]
    public async Task WithinTheOffloadIntervalOnlyThe500thQueuedSmiRaisesDatatypeValueChanged()
    {
        await ActivateAsync(new Agent(_cps));
        // The first queued SMI raises a change. The second, reported within the offload interval,
        // raises none.
        Report(0xFEA3, 0);
        Report(0xFEA3, 0);
        Assert.Single(_changes);

        // The loop runs for `queued` 3 through 499, which is 497 reports, leaving 499 SMIs queued.
        // None of them raises a change, even though the item id differs from the first one.
        for (var queued = 3; queued < 500; queued++)
        {
            Report(0xF0A3, 0);
        }
        Assert.Single(_changes);
        // This is the 500th queued SMI. It raises the second change, under its own item id.
        Report(0xF0A3, 0);
        Assert.Equal(2, _changes.Count);
        Assert.Equal(new ItemId("LegacyDiags_FunctionSupportedCheck__Wmi"), _changes[1].ItemId);
    }
}
