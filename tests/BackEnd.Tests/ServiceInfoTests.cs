/*
 * Checks the items the service-information endpoint reports, which come from a registry key under
 * the local machine hive and from the simulator file. IsoSupported follows the registry only when
 * CheckForIsoSupportWithRegistryKey is called. The reboot options are one set of flags that both
 * the service-information and tuning endpoints reach, and they outlast a restart when settings are
 * kept. A reported incompatibility limits the service to service information, while an unreported
 * one is logged as an error and every service still starts.
 */
using BravaRex.Common;
using BravaRex.Core.Server;
using Microsoft.Win32;
using Xunit;

namespace BackEnd.Tests
{
    public class ServiceInfoTests
    {
        [Fact]
        public void LookupItemGivesEachServiceItem()
        {
            // The key is removed first so that the lookups see their defaults. Passing false means
            // a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryAbstraction.KeyPath, false);
            using (var server = new TestServer())
            {
                IXtuServiceInfo serviceInfo = server.Core.ServiceInformation;
                Assert.True(serviceInfo.Connect());
                Assert.Equal("0", serviceInfo.LookupItem("SystemCompatibilityFlags"));
                Assert.Equal(typeof(CoreServer).Assembly.GetName().Version.ToString(), serviceInfo.LookupItem("ServiceVersion"));
                Assert.Equal("False", serviceInfo.LookupItem("IsoSupported"));
                Assert.Equal("Success", serviceInfo.LookupItem("IpfRoleActivationStatus"));
                // An unknown item name gives an empty string rather than throwing.
                Assert.Equal(string.Empty, serviceInfo.LookupItem("NoSuchItem"));
            }
        }

        [Fact]
        public void IsoSupportFollowsTheRegistryWhenChecked()
        {
            using (var server = new TestServer())
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryAbstraction.KeyPath))
                {
                    key.SetValue("IsoSupported", 1, RegistryValueKind.DWord);
                }
                // Writing the registry value alone changes nothing, because the reported value is
                // read again only on the explicit check.
                Assert.Equal("False", server.Core.ServiceInformation.LookupItem("IsoSupported"));

                server.Core.ServiceInformation.CheckForIsoSupportWithRegistryKey();
                Assert.Equal("True", server.Core.ServiceInformation.LookupItem("IsoSupported"));
            }
            // The key is removed again after the server is disposed, so the value set here does
            // not reach other tests.
            Registry.LocalMachine.DeleteSubKeyTree(RegistryAbstraction.KeyPath, false);
        }

        [Fact]
        public void WatchdogStateComesFromTheMachine()
        {
            using (var server = new TestServer())
            {
                Assert.True(server.Core.ServiceInformation.IsWatchdogRunning());
            }
        }

        [Fact]
        public void RebootOptionsAreTheTuningRestoreFlagsAndOutliveARestart()
        {
            using (var server = new TestServer())
            {
                // Setting a flag through one endpoint and reading it through the other shows that
                // both act on the same flags.
                server.Core.ServiceInformation.SetXtuRebootOption(XtuRebootOption.RestoreUserValues, true);
                server.Core.Tuning.SetDoISOOnBoot(true);
                Assert.True(server.Core.Tuning.GetDoRestoreUserValuesOnBoot());
                Assert.True(server.Core.ServiceInformation.GetXtuRebootOption(XtuRebootOption.RestoreIso));
            }

            // keepSettings makes the second server start over the settings the first one saved.
            using (var server = new TestServer(keepSettings: true))
            {
                Assert.True(server.Core.ServiceInformation.GetXtuRebootOption(XtuRebootOption.RestoreUserValues));
                Assert.True(server.Core.Tuning.GetDoISOOnBoot());
                server.Core.Tuning.SetDoRestoreUserValuesOnBoot(false);
                Assert.False(server.Core.ServiceInformation.GetXtuRebootOption(XtuRebootOption.RestoreUserValues));
            }
        }

        [Fact]
        public void IncompatibleFeaturesLimitTheServiceToServiceInformation()
        {
            // Changing the compatibility value in the simulator text makes the platform report
            // HyperV and MemoryIntegrity as incompatible, so the tuning service is never created.
            using (var server = new TestServer(system => system.Replace("compatibility 0", "compatibility 5"), start: true))
            {
                Assert.Contains("Platform compatibility check failure - service is limited due to incompatible windows features: HyperV, MemoryIntegrity", server.Log);
                Assert.Equal(new[] { "HyperV", "MemoryIntegrity" }, server.Core.ServiceInformation.GenerateFeatureIssueList());
                Assert.Null(server.Core.Tuning);
                Assert.DoesNotContain("Starting Tuning Remoting Service", server.Log);
            }
        }

        [Fact]
        public void UnreportedCompatibilityIsLoggedAndEveryServiceIsServed()
        {
            // Removing the compatibility line means no value is reported at all, which is logged
            // as an error but does not limit the service.
            using (var server = new TestServer(system => system.Replace("compatibility 0", string.Empty), start: true))
            {
                Assert.Contains("Platform compatibility check error - Unable to contact driver to check platform settings", server.Log);
                Assert.Contains("Starting XTU Events Remoting Service", server.Log);
                Assert.Empty(server.Core.ServiceInformation.GenerateFeatureIssueList());
            }
        }
    }
}
