// Stand-in for the TechHub datatypes that SmiCollector reports: the SmiOccurrence datatype, its signature and metadata.
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Datatypes
{
    public enum SmiTrigger
    {
        Unknown,
        Wmi,
        Ioctl
    }

    /// <summary>One software SMI as the collector decoded it</summary>
    public class SmiOccurrence
    {
        public DatatypeMetadata Metadata { get; } = new(new DatatypeId(nameof(SmiOccurrence)));
        public uint Eax { get; set; }
        public uint Ebx { get; set; }
        public uint Ecx { get; set; }
        public uint Edx { get; set; }
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public string SubCommand { get; set; } = "";
        public int Key { get; set; }
        public bool UseTransferBuffer { get; set; }
        public Duration Duration { get; set; } = new();
        public SmiTrigger Trigger { get; set; }
        public Timestamp StartTime { get; set; } = new();
        public Timestamp EndTime { get; set; } = new();
        public SmiSignature Signature { get; set; } = new();
    }

    /// <summary>What tells one kind of SMI from another</summary>
    public class SmiSignature
    {
        public uint Eax { get; set; }
        public uint Ebx { get; set; }
        public uint Ecx { get; set; }
        public uint Edx { get; set; }
        public string Command { get; set; } = "";
        public string SubCommand { get; set; } = "";
        public string Name { get; set; } = "";
        public int Key { get; set; }
        public SmiTrigger Trigger { get; set; }
        public bool UseTransferBuffer { get; set; }
    }
}

namespace Torritix.TechHub.Metadata
{
    public record DatatypeMetadata(DatatypeId DatatypeId);
}
