// Stand-in for the client framework's message router: the router that hands a command to the
// handler named after its MessageId, the handler base class, the message tracker's watchdogs and
// the job register.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.MessageRouter.Handler;

namespace Torritix.SupportAssist.Client.MessageRouter
{
    public interface IMessageRouterManager
    {
        void ProcessInternalRequest(BaseCommand command);
    }

    /// <summary>Hands a command to the registered handler whose class is MessageId + "Api".</summary>
    public class MessageRouterManager : IMessageRouterManager
    {
        private readonly ILogger Logger = LogManager.GetLogger(typeof(MessageRouterManager));
        private readonly IServiceProvider _serviceProvider;

        public MessageRouterManager(IServiceProvider serviceProvider) { _serviceProvider = serviceProvider; }

        public void ProcessInternalRequest(BaseCommand command)
        {
            var handler = _serviceProvider.GetServices<IBaseHandler>()
                .FirstOrDefault(h => h.GetType().Name == command.MessageId + "Api");
            if (handler == null)
                throw new InvalidOperationException($"No handler for {command.MessageId}/{command.Command}");
            Logger.Debug($"Routing {command.MessageId}/{command.Command}");
            handler.Invoke(command);
        }
    }

    public static class MessageRouterContainer
    {
        public static void InitializeMessageRouter(IServiceCollection services, List<EClientSource> clientSources)
        {
            services.AddSingleton<IMessageRouterManager, MessageRouterManager>();
        }
    }

    public enum EMessageTrackerkey { ScanStatus }

    public interface IMessageTracker
    {
        void Register(EMessageTrackerkey key, Action onTimeout, int timeoutInSecs);
        void ResetProgress(EMessageTrackerkey key);
        void UnRegister(EMessageTrackerkey key);
    }

    /// <summary>A watchdog per key: calls its callback after the given time unless it is reset.</summary>
    public class MessageTracker : IMessageTracker
    {
        private readonly ConcurrentDictionary<EMessageTrackerkey, (Timer Timer, int TimeoutInSecs)> _watchdogs = new();

        public void Register(EMessageTrackerkey key, Action onTimeout, int timeoutInSecs)
        {
            UnRegister(key);
            var timer = new Timer(_ => { UnRegister(key); onTimeout(); }, null, TimeSpan.FromSeconds(timeoutInSecs), Timeout.InfiniteTimeSpan);
            _watchdogs[key] = (timer, timeoutInSecs);
        }

        public void ResetProgress(EMessageTrackerkey key)
        {
            if (_watchdogs.TryGetValue(key, out var watchdog))
            {
                watchdog.Timer.Change(TimeSpan.FromSeconds(watchdog.TimeoutInSecs), Timeout.InfiniteTimeSpan);
            }
        }

        public void UnRegister(EMessageTrackerkey key)
        {
            if (_watchdogs.TryRemove(key, out var watchdog))
            {
                watchdog.Timer.Dispose();
            }
        }
    }

    /// <summary>Register of the jobs the agent has started, by request id.</summary>
    public static class HandlerUtilities
    {
        public static ConcurrentDictionary<string, EApiMessageId> Jobs { get; } = new();

        public static void AddJobDetails(string requestId, EApiMessageId messageId) => Jobs[requestId] = messageId;
    }
}

namespace Torritix.SupportAssist.Client.MessageRouter.Handler
{
    public interface IBaseHandler
    {
        void Invoke(BaseCommand message);
    }

    public abstract class BaseHandler : IBaseHandler
    {
        protected BaseHandler(IMessageRouterManager messageRouter) { MessageRouter = messageRouter; }

        public IMessageRouterManager MessageRouter { get; set; }

        public virtual void Invoke(BaseCommand message) { }
    }
}
