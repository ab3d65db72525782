// Stand-in for the TechHub agent (the "UE") and its plug-in manager: the host program that loads plug-ins.
// It holds the plug-ins it was created with and answers a lookup with those of the asked type.
namespace Torritix.Client.Framework.Common
{
    using Torritix.Client.Framework.Interfaces;
    using Torritix.TechHub.Sdk.Common;

    public class Agent(params object[] plugins) : IAgent
    {
        public IPluginManager PluginManager { get; } = new PluginManager(plugins);
    }

    public class PluginManager(IEnumerable<object> plugins) : IPluginManager
    {
        public Task<IEnumerable<T>> FindPluginsByTypeAsync<T>(PluginResolution resolution) =>
            Task.FromResult(plugins.OfType<T>());
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.TechHub.Sdk.Common;

    public interface IAgent
    {
        IPluginManager PluginManager { get; }
    }

    public interface IPluginManager
    {
        Task<IEnumerable<T>> FindPluginsByTypeAsync<T>(PluginResolution resolution);
    }
}

namespace Torritix.TechHub.Sdk.Common
{
    public enum PluginResolution
    {
        AnyVersion
    }
}
