/*
 * Checks that a started plugin reports its fixed name, identifier, version and service type.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Xunit;

namespace HardwareDiags.Tests
{
    public class PluginTests
    {
        [Fact]
        public async Task StartedPluginReportsItsIdentity()
        {
            using var host = new PluginHost();

            var info = host.Plugin.GetAgentPluginInfo();

            Assert.Equal("HardwareDiag plugin", info.PluginName);
            Assert.Equal(new Guid("6AA494DC-D9D7-431C-9C1B-E762738B50B1"), info.PluginGuid);
            Assert.Equal("1.0", info.PluginVersion);
            Assert.Equal(EServiceType.HardwareDiags, await host.Plugin.GetServiceTypeAsync());
        }
    }
}
