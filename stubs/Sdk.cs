// Stand-in for the TechHub agent's SDK: the plug-in attributes, the collector base class, its log,
// identifiers and the arguments a collector hands the agent. The agent finds a plug-in's members by their
// attributes; the public members of BaseCollectorPlugin are how this stand-in drives them, as the agent does.
using System.Reflection;

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string id, string name, string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActivateAttribute(Type datatype) : Attribute
    {
        public Type Datatype { get; } = datatype;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class DeactivateAttribute(Type datatype) : Attribute
    {
        public Type Datatype { get; } = datatype;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CollectionMethodAttribute : Attribute;
}

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    using Torritix.TechHub.Common;
    using Torritix.TechHub.Common.Attributes;
    using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
    using Torritix.TechHub.Sdk.Common.Identifiers;
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    public abstract class BaseCollectorPlugin(string logId)
    {
        protected readonly Logger _log = new(logId);

        public event EventHandler<DatatypeValueChangedArg>? DatatypeValueChanged;

        protected void OnDatatypeValueChanged(DatatypeValueChangedArg arg) => DatatypeValueChanged?.Invoke(this, arg);

        /// <summary>Turns the datatype on through the plug-in's [Activate] method for it</summary>
        public Task ActivateAsync(Type datatype, CancellationToken ct = default) =>
            (Task)Invoke<ActivateAttribute>(a => a.Datatype == datatype, ct);

        /// <summary>Turns the datatype off through the plug-in's [Deactivate] method for it</summary>
        public Task DeactivateAsync(Type datatype, CancellationToken ct = default) =>
            (Task)Invoke<DeactivateAttribute>(a => a.Datatype == datatype, ct);

        /// <summary>Collects the item through the plug-in's [CollectionMethod]</summary>
        public IReadOnlyList<CollectionDatatypeItem<T>> Collect<T>(ItemId itemId, CancellationToken ct = default) =>
            (IReadOnlyList<CollectionDatatypeItem<T>>)Invoke<CollectionMethodAttribute>(_ => true, itemId, ct);

        private object Invoke<TAttribute>(Func<TAttribute, bool> matches, params object[] args) where TAttribute : Attribute =>
            GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.GetCustomAttribute<TAttribute>() is { } a && matches(a))
                .Invoke(this, args)!;
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>Writes each line with its level and log id to standard error</summary>
    public class Logger(string logId)
    {
        public void Trace(string message) => Write(nameof(Trace), message);
        public void Debug(string message) => Write(nameof(Debug), message);
        public void Info(string message) => Write(nameof(Info), message);
        public void Fatal(string message) => Write(nameof(Fatal), message);

        private void Write(string level, string message) => Console.Error.WriteLine($"[{level}] {logId}: {message}");
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    /// <summary>Names one item of a datatype; the host's Unspecified names none</summary>
    public record ItemId(string Value)
    {
        public static ItemId Unspecified { get; } = new("");

        public bool IsSpecific => Value != "";

        public override string ToString() => Value;
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    public record DatatypeId(string Name)
    {
        public override string ToString() => Name;
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    using Torritix.TechHub.Sdk.Common.Identifiers;

    /// <summary>One collected value of a datatype, for its item</summary>
    public record CollectionDatatypeItem<T>(T Value, ItemId ItemId, DateTimeOffset Timestamp);
}

namespace Torritix.TechHub.Common
{
    using Torritix.TechHub.Sdk.Common.Identifiers;
    using Torritix.TechHub.Sdk.Metadata;

    /// <summary>Tells the agent that the item of a datatype has values to collect</summary>
    public record DatatypeValueChangedArg(DateTimeOffset Timestamp, DatatypeId DatatypeId, ItemId ItemId);
}
