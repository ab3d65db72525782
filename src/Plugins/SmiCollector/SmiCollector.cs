/*
 * Turns software SMI notifications from the common platform services plugin into queued
 * SmiOccurrence items and hands them out when the host collects. Activation subscribes
 * OnSmiOccurred to the CPS SmiOccurred event, and deactivation unsubscribes it. Each event's
 * registers are decoded into a name, command and sub-command, hashed into a key, and enqueued
 * under an ItemId built from that text and the trigger. When at least 500 items are queued, or the
 * offload interval has passed, the handler raises DatatypeValueChanged, and CollectSmiOccurrences
 * then drains the queues. The queue dictionary is the shared state, and every access to it is made
 * under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins;

/// <summary>
/// Collects Software SMI events
/// </summary>
[PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}", Version = "1.0.0.0")] // CPS
[DtpPlugin(Id, Name, Description)]
public class SmiCollector : BaseCollectorPlugin
{
    /// <summary>
    /// Id, Name and Description are constants so they can be used as arguments to the DtpPlugin
    /// attribute on the class.
    /// </summary>
    private const string Id = "{ba918785-6c61-44ed-8194-211b2dfd5e82}";
    private const string Name = "Software SMI Event Collector";
    /// <summary>
    /// Passed to the base constructor as this plugin's log identifier.
    /// </summary>
    private const string LogId = "SwSmiCol";
    private const string Description = "Receive and report Software SMI events";

    /// <summary>
    /// Holds default until the first offload or collection, and the handler treats default as
    /// already due, so the first event after start raises DatatypeValueChanged at once. Both the
    /// collect method and the offload branch reset it, which restarts the offload interval.
    /// </summary>
    private DateTimeOffset _lastOffloadAttemptTime;
    /// <summary>
    /// Compared with the total across all per-ItemId queues, not with any single queue's length.
    /// </summary>
    private const int SmiOccurrenceBatchSize = 500;
    /// <summary>
    /// Computed once from a throwaway instance and sent in every DatatypeValueChangedArg.
    /// </summary>
    private DatatypeId _smiOccurrenceDatatypeId = new SmiOccurrence().Metadata.DatatypeId;
    private readonly TimeSpan _smiOccurrenceOffloadInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// One slot only. The handler tries it with a zero timeout, so a second concurrent event skips
    /// the offload check instead of blocking.
    /// </summary>
    private readonly SemaphoreSlim _oneOffloadAtATime = new(1, 1);
    /// <summary>
    /// One FIFO queue per ItemId. A queue is created on the first event for its id and is never
    /// removed, only emptied by collection.
    /// </summary>
    private readonly Dictionary<ItemId, Queue<CollectionDatatypeItem<SmiOccurrence>>> _eventQueues = new();
    private readonly IAgent _agent;

    /// <summary>
    /// The agent is kept so the CPS plugin can be looked up on every activate and deactivate call,
    /// rather than once at construction.
    /// </summary>
    public SmiCollector(IAgent agent) : base(LogId)
    {
        _agent = agent;
    }

    private async Task<ICommonPlatformServices?> GetCpsAsync()
    {
        // Takes the first plugin that implements ICommonPlatformServices, of any version.
        var cps = (await _agent.PluginManager.FindPluginsByTypeAsync<ICommonPlatformServices>(
                PluginResolution.AnyVersion))
            .FirstOrDefault();
        if (cps == null)
        {
            // The failure is only logged. Callers receive null and skip subscribing or
            // unsubscribing without raising an error.
            _log.Fatal("Could not retrieve CPS plugin!");
        }

        return cps;
    }
    
    /// <summary>
    /// Invoked when the UE activates us for SMI events
    /// </summary>
    [Activate(typeof(SmiOccurrence))]
    public async Task ActivateSmiOccurrenceAsync(CancellationToken ct)
    {
        // Register for SMI events with CPS
        var cps = await GetCpsAsync();
        if (cps != null)
        {
            // Each += adds one more subscription. Every event is queued once per subscription that
            // is still attached.
            cps.SmiOccurred += OnSmiOccurred;
        }
    }

    /// <summary>
    /// Invoked when the UE deactivates us for SMI events
    /// </summary>
    [Deactivate(typeof(SmiOccurrence))]
    public async Task DeactivateSmiOccurrenceAsync(CancellationToken ct)
    {
        // Unregister from SMI events with CPS
        var cps = await GetCpsAsync();
        if (cps != null)
        {
            // Removing a handler that is not attached leaves the event unchanged.
            cps.SmiOccurred -= OnSmiOccurred;
        }
    }

    /// <summary>
    /// What this collector actually does when asked to Collect (in this case the events were already queued as they arrived, the collect just returns the data)
    /// </summary>
    [CollectionMethod]
    private List<CollectionDatatypeItem<SmiOccurrence>> CollectSmiOccurrences(ItemId itemId, CancellationToken ct)
    {
        var smiOccurrenceItems = new List<CollectionDatatypeItem<SmiOccurrence>>();
        // Same lock as the enqueue in OnSmiOccurred, so an item is never half-added while the
        // queues are drained.
        lock (_eventQueues)
        {
            // A specific id drains only its own queue. Any other id drains every queue.
            if (itemId.IsSpecific)
            {
                if (!_eventQueues.TryGetValue(itemId, out var q))
                {
                    // An id that has never had an event gives an empty list and leaves the offload
                    // time unchanged.
                    return smiOccurrenceItems;
                }

                while (q.Any())
                {
                    smiOccurrenceItems.Add(q.Dequeue());
                }

                // Handing data over restarts the offload interval, so the handler does not raise
                // another change notice too early.
                _lastOffloadAttemptTime = DateTimeOffset.UtcNow;
                return smiOccurrenceItems;
            }

            // Queues are visited in dictionary order, and each is emptied oldest first. The
            // emptied queue objects stay in the dictionary for later events.
            foreach (var (_, q) in _eventQueues)
            {
                while (q.Any())
                {
                    smiOccurrenceItems.Add(q.Dequeue());
                }
            }

            _lastOffloadAttemptTime = DateTimeOffset.UtcNow;
            return smiOccurrenceItems;
        }
    }

    /// <summary>
    /// Runs on whichever thread raises SmiOccurred. It builds the item, enqueues it under the lock,
    /// and then decides outside the lock whether to raise DatatypeValueChanged.
    /// </summary>
    private void OnSmiOccurred(object? sender, SmiEventArgs e)
    {
        _log.Trace("Received SMI event!");
        // Splits each register into its low and high byte. For example, Eax 0x12A3 gives Al 0xA3
        // and Ah 0x12.
        var opcodes = new SmiOpcodes(e.Eax, e.Ebx, e.Ecx, e.Edx);
        // Only an Al of 0xA3 gets a name. With any other Al, the name, command and sub-command all
        // become "Unknown".
        var name = opcodes.Al == 0xA3u ? "LegacyDiags" : "Unknown";
        // Arms are tried in order and the first match wins. For Ah 0x12 with Bl 1, the Bh > 0 arm
        // comes first: Ebx 0x0501 gives "Start" and Ebx 0x0001 gives "Stop". An Ah 0x12 with Bl 3
        // matches no later arm and falls to the final ("Unknown", "Unknown"). The LCD arm joins Bh
        // and Bl: Bh 0 with Bl 4 gives 4, which is "Set LCD Current Brightness Level". Bh 1 with
        // Bl 0 gives 256, which is "Unknown".
        var (command, subCommand) = (opcodes is { Al: 0xA3u })
            ? opcodes switch
            {
                { Ah: 0x12, Bl: 0u }                 => ("Clear Temperature Zone Readings", ""),
                { Ah: 0x12, Bl: 1u, Bh: > 0u }       => ("Start/Stop Temperature Zone Trending", "Start"),
                { Ah: 0x12, Bl: 1u }                 => ("Start/Stop Temperature Zone Trending", "Stop"),
                { Ah: 0x12, Bl: 2u }                 => ("Read Temperature Zone", $"Thermistor Index {opcodes.Bh}"),
                { Ah: 0x25, Bh: 0u }                 => ("Control Battery Analytics - Disable", $"Battery_{(BatteryLocation)opcodes.Bl}"),
                { Ah: 0x25, Bh: 1u }                 => ("Control Battery Analytics - Enable", $"Battery_{(BatteryLocation)opcodes.Bl}"),
                { Ah: 0x25, Bh: 2u }                 => ("Control Battery Analytics - Reset", $"Battery_{(BatteryLocation)opcodes.Bl}"),
                { Ah: 0xFE }                         => ("Revision Check", ""),
                { Ah: 0xF0 }                         => ("Function Supported Check", ""),
                { Ah: 3 }                            => ("Fan Install Check", $"Fan Index {opcodes.Bl}"),
                { Ah: 0 }                            => ("Get Fan Current State", $"Fan Index {opcodes.Bl}"),
                { Ah: 0xA1 }                         => ($"Set Fan Current State - {(FanState)opcodes.Bh}", $"Fan Index {opcodes.Bl}"),
                { Ah: 2 }                            => ("Get Fan Current Speed", $"Fan Index {opcodes.Bl}"),
                { Ah: 4 }                            => ($"Get Fan Nominal Speed - {(FanState)opcodes.Bh}", $"Fan Index {opcodes.Bl}"),
                { Ah: 5 }                            => ($"Get Fan Speed Tolerance - {(FanState)opcodes.Bh}", $"Fan Index {opcodes.Bl}"),
                { Ah: 6 }                            => ("Get Number of Valid Samples", $"Fan Index {opcodes.Bl}"),
                { Ah: 7 }                            => ("Get Number of Sampling Intervals", $"Fan Index {opcodes.Bl}"),
                { Ah: 0x11 }                         => ("Thermal Sensor Install Check", $"Thermistor Index {opcodes.Bl}"),
                { Ah: 0x10 }                         => ("Get Current Temperature Reading", $"Thermistor Index {opcodes.Bl}"),
                { Ah: 0x21 }                         => ("Get Battery Info - " + (opcodes.Bh switch
                                                        {
                                                            0u  => "Manufacturer Access",
                                                            3u  => "Battery Mode (Read Only Access)",
                                                            8u  => "Temperature",
                                                            9u  => "Voltage",
                                                            10u => "Current",
                                                            13u => "Relative State of Charge",
                                                            15u => "Remaining Capacity",
                                                            16u => "Full Charge Capacity",
                                                            22u => "Battery Status",
                                                            23u => "Cycle Count",
                                                            24u => "Design Capacity",
                                                            25u => "Design Voltage",
                                                            26u => "Specification Info",
                                                            27u => "Manufacture Date",
                                                            28u => "Serial Number",
                                                            45u => "BATTMAN3 Capability",
                                                            _   => "Unknown"
                                                        }), $"Battery_{(BatteryLocation)opcodes.Bl}"),
                { Ah: 0x22 }                         => ("Get Charger Info", opcodes.Bl == 29u ? "Smart Battery Charger Status Command" : "Unknown"),
                { Ah: 0x23 }                         => ("Get Battery String - " + (opcodes.Bh switch
                                                        {
                                                            0x20u => "Manufacturer Name",
                                                            0x21u => "Device Name",
                                                            0x22u => "Device Chemistry",
                                                            0x23u => "Manufacturer Data",
                                                            0x37u => "Battery PPID String",
                                                            _     => "Unknown"
                                                        }), $"Battery_{(BatteryLocation)opcodes.Bl}"),
                { Ah: 0x24 }                         => ("Get AC Adaptor Info", opcodes.Bh switch
                                                        {
                                                            0u => "Adaptor ID",
                                                            1u => "Adaptor Design Voltage",
                                                            2u => "Adaptor Design Current",
                                                            3u => "Adaptor Design Power",
                                                            4u => "Adaptor Manufacture Date",
                                                            5u => "Adaptor Serial Number",
                                                            6u => "Adaptor Design Power",
                                                            _  => "Unknown"
                                                        }),
                { Ah: 0x26 }                         => ($"Get Battery Analytics - Block {opcodes.Bh}", $"Battery_{(BatteryLocation)opcodes.Bl}"),
                { Ah: 0x57 }                         => ("Get PAID Tests Results Bitmap", ""),
                { Ah: 0x58 }                         => ("Get PAID Tests Blocked Bitmap", ""),
                { Ah: 0x59 }                         => ("Get PAID Tests Supported Bitmap", ""),
                { Ah: 0x5A }                         => ("Get PAID Tests Results History Bitmap", ""),
                { Ah: 0x5B }                         => ("Get PAID Features Supported Bitmap", ""),
                { Ah: 0x5C }                         => ("Get PAID Features Status Bitmap", ""),
                { Ah: 0x5D }                         => ("Clear PAID Tests Results History Bitmap", ""),
                { Ah: 0x30 }                         => ("Disable Hardware SMIs", ""),
                { Ah: 0x31 }                         => ("Restore Hardware SMIs", ""),
                { Ah: 0x40 }                         => ("Get Docking State", ""),
                { Ah: 0x50 }                         => ("Read/Write Serial EEPROM", ""),
                { Ah: 0x51 }                         => ("Get Power Event Code", ""),
                { Ah: 0x52 }                         => ("LCD Panel Detect", ((opcodes.Bh << 8) | opcodes.Bl) switch
                                                        {
                                                            0u  => "Retrieve Panel ID",
                                                            1u  => "Not Used",
                                                            2u  => "Retrieve Maximum LCD Brightness Level",
                                                            3u  => "Retrieve LCD Current Brightness Level",
                                                            4u  => "Set LCD Current Brightness Level",
                                                            5u  => "Get the LCD Lid Current State",
                                                            6u  => "Start Panel Self Test",
                                                            7u  => "Stop Panel Self Test",
                                                            8u  => "Read Inverter Lamp Status",
                                                            9u  => "Read Inverter Type",
                                                            10u => "Retrieve Inverter Mode",
                                                            11u => "Set Inverter Mode",
                                                            12u => "Retrieve Inverter Fault Status",
                                                            13u => "Retrieve Inverter Vendor ID",
                                                            14u => "Retrieve Inverter ALS Brightness",
                                                            15u => "Retrieve Inverter ALS Low Limit",
                                                            16u => "Set Inverter ALS Low Limit",
                                                            17u => "Retrieve Inverter ALS High Limit",
                                                            18u => "Set Inverter ALS High Limit",
                                                            19u => "Lamp Control",
                                                            _   => "Unknown"
                                                        }),
                { Ah: 0x54 }                         => ("Set One Time Boot Device", ""),
                { Ah: 0x53 }                         => ("Set/Get Progress Code", opcodes.Bl switch
                                                        {
                                                            0u    => "Set",
                                                            1u    => "Get Progress Code",
                                                            2u    => "Get Current Progress Code",
                                                            0xFEu => "Clear All BIOS Logs",
                                                            0xFFu => "Clear All Progress Codes",
                                                            _     => "Unknown"
                                                        }),
                { Ah: 0x5F }                         => ("Retrieve BIOS Internal Logs", ""),
                { Ah: 0x62 }                         => ("Get BIOS Flags", ""),
                { Ah: 0x63 }                         => ("Read/Write SPD Data", ""),
                { Ah: 0x56 }                         => ("Get Device ID/Vendor ID", ""),
                { Ah: 0x80 }                         => ("Installed Item Status Check", ""),
                _                                    => ("Unknown", "Unknown")
            }
            : ("Unknown", "Unknown");

        // Matches the exact runtime type name. A subclass with a different name counts as Unknown
        // even if it derives from one of these types.
        var trigger = e.GetType().Name switch
        {
            nameof(SmiOverWmiEventArgs) => SmiTrigger.Wmi,
            nameof(SmiOverIoctlEventArgs) => SmiTrigger.Ioctl,
            _ => SmiTrigger.Unknown
        };
        
        // Rolling hash seeded with 17: each character does hash*31 + c, and unchecked lets it wrap
        // on overflow. For "ab": 17*31+97 = 624, then 624*31+98 = 19442. The same decoded text
        // always gives the same key, but different texts can collide.
        var key = (name + command + subCommand).Aggregate(17, (hash, c) => unchecked(hash * 31 + c));

        // X4 pads each register to at least four hex digits, and wider values print in full.
        _log.Debug($"Registers:\nEAX = 0x{e.Eax:X4}, EBX = 0x{e.Ebx:X4}, ECX = 0x{e.Ecx:X4}, EDX = 0x{e.Edx:X4}\n" +
                   $"{key} => {name}, {command}, {subCommand}\n" +
                   $"Opcodes:\n{opcodes}\n" +
                   $"Duration: {e.Duration.TotalMilliseconds:N0}ms");

        // Raw registers and timings are copied as received. The TimeSpan and DateTimeOffset values
        // become protobuf Duration and Timestamp.
        var smiOccurrenceItem = new SmiOccurrence()
        {
            Eax = e.Eax,
            Ebx = e.Ebx,
            Ecx = e.Ecx,
            Edx = e.Edx,
            Name = name,
            Command = command,
            SubCommand = subCommand,
            Key = key,
            UseTransferBuffer = e.UseTransferBuffer,
            Duration = Duration.FromTimeSpan(e.Duration),
            Trigger = trigger,
            StartTime = Timestamp.FromDateTimeOffset(e.StartTime),
            EndTime = Timestamp.FromDateTimeOffset(e.EndTime)
        };

        // Must run after the occurrence is fully filled in, because the signature copies its
        // fields, including Key.
        smiOccurrenceItem.Signature = GetSignature(smiOccurrenceItem);
        // Events that decode to the same text with the same trigger share an ItemId and a queue,
        // even when their raw registers or timings differ.
        var smiOccurrenceItemId = GetItemId(smiOccurrenceItem);
        // The collection timestamp is the moment of enqueueing, not the SMI's own start or end
        // time.
        var collectionItem =
            new CollectionDatatypeItem<SmiOccurrence>(smiOccurrenceItem, smiOccurrenceItemId, DateTimeOffset.UtcNow);

        // Read inside the lock and used after it, so the threshold test works on a snapshot that
        // later events may already have grown.
        var totalQueuedEvents = 0;
        // TryAdd leaves an existing queue in place; the new empty queue passed to it is used only
        // for an id seen for the first time.
        lock (_eventQueues)
        {
            // Create a new queue for the item id if we do not have one
            _eventQueues.TryAdd(smiOccurrenceItemId, new Queue<CollectionDatatypeItem<SmiOccurrence>>());

            // Store the collection item in its item-specific bucket
            _eventQueues[smiOccurrenceItemId].Enqueue(collectionItem);

            // Count how many datatypes we've collected thus far
            totalQueuedEvents = _eventQueues.Sum(x => x.Value.Count);
        }

        // Ensure only one offload is attempted at a time
        if (!_oneOffloadAtATime.Wait(TimeSpan.Zero))
        {
            // The event stays queued. It is returned by the next collection, and later events
            // count it toward the 500-item threshold.
            return;
        }

        try
        {
            // If our threshold or time window is hit, raise DatatypeValueChanged
            bool offloadEventCountHit = totalQueuedEvents >= SmiOccurrenceBatchSize;
            // Due when nothing has been recorded yet, or when 30 minutes have passed since the
            // last collection or offload. For a last time T, an event at T+29 min is not due
            // unless 500 items are queued, and one at T+30 min is due.
            bool offloadTimeWindowReady = _lastOffloadAttemptTime == default
                                          || DateTimeOffset.UtcNow
                                          >= _lastOffloadAttemptTime + _smiOccurrenceOffloadInterval;
            // Either condition alone is enough to raise the change notice.
            if (offloadEventCountHit || offloadTimeWindowReady)
            {
                _log.Info(
                    $"{nameof(SmiCollector)} about to raise {nameof(DatatypeValueChanged)} with " +
                    $"{totalQueuedEvents} datatypes after last attempt time {_lastOffloadAttemptTime}");
                // Set before the notice is raised, so the interval restarts even if no collection
                // follows.
                _lastOffloadAttemptTime = DateTimeOffset.UtcNow;
                // The argument names only the item that crossed the threshold, by its timestamp
                // and ItemId, not the whole batch of queued items.
                OnDatatypeValueChanged(new DatatypeValueChangedArg(collectionItem.Timestamp,
                    _smiOccurrenceDatatypeId, collectionItem.ItemId));
            }
        }
        finally
        {
            // Released in finally, so an exception from logging or from a change-notice handler
            // cannot leave the slot held. If it stayed held, every later event would skip the
            // offload check.
            _oneOffloadAtATime.Release();
        }
    }

    /// <summary>
    /// Return an ItemId to group the SMIs
    /// </summary>
    private ItemId GetItemId(SmiOccurrence representative)
    {
        // Spaces are removed after joining. Name "LegacyDiags", command "Revision Check", an empty
        // sub-command and the trigger's text give "LegacyDiags_RevisionCheck__" followed by that
        // trigger text, with the double underscore marking the empty sub-command.
        return new ItemId(
            $"{representative.Name}_{representative.Command}_{representative.SubCommand}_{representative.Trigger}"
                .Replace(" ", ""));
    }

    // Return a signature for the given SMI occurrence
    private SmiSignature GetSignature(SmiOccurrence representative)
    {
        // Copies the identifying fields of the occurrence but none of its timings, so repeats of
        // the same call produce equal signature contents.
        return new SmiSignature()
        {
            Eax = representative.Eax,
            Ebx = representative.Ebx,
            Ecx = representative.Ecx,
            Edx = representative.Edx,
            Command = representative.Command,
            SubCommand = representative.SubCommand,
            Name = representative.Name,
            Key = representative.Key,
            Trigger = representative.Trigger,
            UseTransferBuffer = representative.UseTransferBuffer
        };
    }

    /// <summary>
    /// Holds the low and high byte of each of the four registers, named like the x86 byte
    /// registers.
    /// </summary>
    private record SmiOpcodes(uint Al, uint Ah, uint Bl, uint Bh, uint Cl, uint Ch, uint Dl, uint Dh)
    {
        /// <summary>
        /// Each field keeps only eight bits, and the upper 16 bits of every register are dropped.
        /// For example, Edx 0xABCD1234 gives Dl 0x34 and Dh 0x12.
        /// </summary>
        public SmiOpcodes(uint eax, uint ebx, uint ecx, uint edx) : this(
            (eax & 0xFF), ((eax >> 8) & 0xFF),
            (ebx & 0xFF), ((ebx >> 8) & 0xFF),
            (ecx & 0xFF), ((ecx >> 8) & 0xFF),
            (edx & 0xFF), ((edx >> 8) & 0xFF))
        {
        }

        public override string ToString()
        {
            // Prints one register per line, high byte first, for the debug log in OnSmiOccurred.
            return $"0x{Ah:X2} 0x{Al:X2}\n0x{Bh:X2} 0x{Bl:X2}\n0x{Ch:X2} 0x{Cl:X2}\n0x{Dh:X2} 0x{Dl:X2}";
        }
    }
}
