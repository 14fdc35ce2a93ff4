/*
 * Builds the plugin's dependency-injection container once, on first read of Container, and hands
 * back the same provider on every later read. The getter registers shared singletons for the shim
 * layer, flow manager, helpers and the common scan state. It registers the message-router API
 * handlers as transient entries under one interface. It then lets the message router add its own
 * registrations before building the provider. Because one lock covers both the null check and the
 * build, concurrent first reads produce a single provider.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DiagsHelper;
using Torritix.SupportAssist.Client.Diagnostics;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.MessageRouter;
using Torritix.SupportAssist.Client.MessageRouter.Handler;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Api;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.Data;
using Torritix.SupportAssist.Client.Plugin.HardwareDiags.ResponseListner;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.ShimLayer;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.HardwareDiags
{
    [SupportedOSPlatform("windows")]
    public static class DiagsContainer
    {
        /// <summary>
        /// Guards the whole build so two threads reading Container at the same time cannot both
        /// register and build.
        /// </summary>
        private static readonly object _syncObject = new();
        private static ServiceCollection _serviceRegistryCollections = new();
        /// <summary>
        /// Stays null until the first read of Container finishes building; after that it is the
        /// cached provider returned by every read.
        /// </summary>
        private static IServiceProvider _serviceProvider;

        public static IServiceProvider Container
        {
            get
            {
                lock (_syncObject)
                {
                    // Only the first read falls through to the registrations below, so services
                    // are never registered twice into the collection.
                    if (_serviceProvider != null)
                    {
                        return _serviceProvider;
                    }

                    _serviceRegistryCollections.AddSingleton<ITerminateHelper, TerminateHelper>();

                    //Plugin Resolver
                    _serviceRegistryCollections.AddSingleton<IPluginResolver, PluginResolver>();

                    //Shim layer (DSM) object initialization
                    _serviceRegistryCollections.AddSingleton<IShimLayerInitialization, ShimLayerInitialization>();
                    _serviceRegistryCollections.AddSingleton<IShimLayerEnumeration, ShimLayerEnumeration>();
                    _serviceRegistryCollections.AddSingleton<IShimLayerFullSysInfo, ShimLayerFullSysInfo>();
                    _serviceRegistryCollections.AddSingleton<IShimLayerRunDiagnostics, ShimLayerRunDiagnostics>();
                    _serviceRegistryCollections.AddSingleton<IShimLayerAppCrash, ShimLayerAppCrash>();
                    _serviceRegistryCollections.AddSingleton<IShimLayerBsodInfo, ShimLayerBsodInfo>();

                    // One HardwareScanningInfo instance is shared by every service that takes it
                    // as a dependency, including HardwareScanDiagHelper, so the scan state it
                    // holds is common to all of them.
                    _serviceRegistryCollections.AddSingleton<HardwareScanningInfo>();
                    _serviceRegistryCollections.AddSingleton<ResponseHandler>();
                    _serviceRegistryCollections.AddSingleton<IHardwareScanDiagHelper, HardwareScanDiagHelper>();

                    //HardwareDiags Framework Calls
                    _serviceRegistryCollections.AddSingleton<IFlowManager, FlowManager>();

                    _serviceRegistryCollections.AddSingleton<IMessageTracker, MessageTracker>();

                    _serviceRegistryCollections.AddSingleton<IDiagnosticDataTransformer, DiagnosticDataTransformer>();
                    _serviceRegistryCollections.AddSingleton<IDiagsHelper, Torritix.SupportAssist.Client.DiagsHelper.DiagsHelper>();

                    _serviceRegistryCollections.AddSingleton<ICertificateUtility, CertificateUtility>();

                    #region MessageRouter api List
                    // Seven handler types share the IBaseHandler interface, so resolving all
                    // IBaseHandler services yields one fresh instance of each on every resolution.
                    _serviceRegistryCollections.AddTransient<IBaseHandler, HardwareDeviceApi>();
                    _serviceRegistryCollections.AddTransient<IBaseHandler, HardwareDiagsApi>();
                    _serviceRegistryCollections.AddTransient<IBaseHandler, SystemHistoryApi>();
                    _serviceRegistryCollections.AddTransient<IBaseHandler, BsodApi>();
                    _serviceRegistryCollections.AddTransient<IBaseHandler, CancelJobApi>();
                    _serviceRegistryCollections.AddTransient<IBaseHandler, FullSysInfoApi>();
                    _serviceRegistryCollections.AddTransient<IBaseHandler, TerminateApi>();
                    _serviceRegistryCollections.AddTransient<IServiceWindowLauncher, ServiceWindowLauncher>();
                    _serviceRegistryCollections.AddTransient<IAgentCertificateValidator, AgentCertificateValidator>();
                    #endregion

                    // The router adds its registrations to this same collection, so this call must
                    // come before BuildServiceProvider for those services to exist in the
                    // provider.
                    MessageRouterContainer.InitializeMessageRouter(_serviceRegistryCollections, new List<EClientSource>() { EClientSource.HWDiag_MessageRouter });
                    // Building after all registrations freezes the set; anything added to the
                    // collection afterwards is not seen by this provider.
                    _serviceProvider = _serviceRegistryCollections.BuildServiceProvider();

                    return _serviceProvider;
                }
            }
        }
    }
}
