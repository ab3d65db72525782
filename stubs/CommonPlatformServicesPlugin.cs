// Stand-in for the Common Platform Services plug-in (CPS), which talks to the BIOS and reports its software SMIs.
// Here nothing talks to a BIOS: CPS raises SmiOccurred with each SMI it is handed through Report.
namespace Torritix.TechHub.Plugins.CommonPlatformServices
{
    using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
    using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;

    public class CommonPlatformServicesPlugin : ICommonPlatformServices
    {
        public event EventHandler<SmiEventArgs>? SmiOccurred;

        public void Report(SmiEventArgs smi) => SmiOccurred?.Invoke(this, smi);
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;

    public interface ICommonPlatformServices
    {
        event EventHandler<SmiEventArgs>? SmiOccurred;
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Utilities
{
    /// <summary>A software SMI: the registers it was raised with and when it ran</summary>
    public class SmiEventArgs : EventArgs
    {
        public uint Eax { get; set; }
        public uint Ebx { get; set; }
        public uint Ecx { get; set; }
        public uint Edx { get; set; }
        public bool UseTransferBuffer { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public TimeSpan Duration => EndTime - StartTime;
    }

    public class SmiOverWmiEventArgs : SmiEventArgs;

    public class SmiOverIoctlEventArgs : SmiEventArgs;

    public enum BatteryLocation
    {
        Primary,
        Secondary
    }

    public enum FanState
    {
        Off,
        Low,
        High
    }
}
