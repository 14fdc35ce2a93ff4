// Stand-in for the client framework the plugin is built against: the plugin attributes, the agent
// contract and its event arguments (Torritix.Client.Framework.*), the logger, the plugin resolver
// and the framework services the plugin's container registers.
using Microsoft.Extensions.DependencyInjection;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.Client.Framework.Common
{
    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(object data) { Data = data; }
        public object Data { get; }
        public string EventName { get; set; }
        public string Tag { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations.Attributes.Utilities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The host agent as a plugin sees it.</summary>
    public interface IAgent
    {
        /// <summary>The other plugins the host offers.</summary>
        IEnumerable<object> Plugins { get; }

        void RaiseEvent(string eventName, object sender, EventManagerArgs args, bool waitForHandlers);
    }

    public interface IFrameworkPlugin
    {
        void OnStartPlugin();
        void OnStopPlugin();
    }
}

namespace Torritix.SupportAssist.Client.Logger
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Error(string message);
    }

    /// <summary>Writes one line per call to standard error.</summary>
    public static class LogManager
    {
        public static ILogger GetLogger(Type type, string name = null) => new StderrLogger(name ?? type.Name);

        private sealed class StderrLogger : ILogger
        {
            private readonly string _name;
            public StderrLogger(string name) { _name = name; }
            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Error(string message) => Write("ERROR", message);
            private void Write(string level, string message)
                => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {_name}: {message?.ReplaceLineEndings(" ")}");
        }
    }
}

namespace Torritix.SupportAssist.Client.ServiceRegistry
{
    public interface IPluginResolver
    {
        object GetExternalPlugin(IAgent agent, Type pluginType, EServiceType serviceType = EServiceType.HardwareDiags);
    }

    /// <summary>Finds, among the plugins the agent holds, the first one of the asked type.</summary>
    public class PluginResolver : IPluginResolver
    {
        public object GetExternalPlugin(IAgent agent, Type pluginType, EServiceType serviceType = EServiceType.HardwareDiags)
            => agent?.Plugins.FirstOrDefault(pluginType.IsInstanceOfType);
    }
}

namespace Torritix.SupportAssist.Client.SecurityHelper
{
    // Registered by the plugin's container; no job of the plugin calls into them.
    public class CertificateUtility : Torritix.SupportAssist.Client.Utilities.Contracts.ICertificateUtility { }

    public interface IAgentCertificateValidator { }

    public class AgentCertificateValidator : IAgentCertificateValidator { }
}

namespace Torritix.SupportAssist.Client.Utilities.Contracts
{
    public interface ICertificateUtility { }

    public interface IServiceWindowLauncher { }

    public class ServiceWindowLauncher : IServiceWindowLauncher { }
}
