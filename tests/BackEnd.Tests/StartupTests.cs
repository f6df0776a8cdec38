using System;
using System.Diagnostics;
using System.ServiceModel;
using BravaRex.Core.Server;
using BravaRex.Core.Server.AppMutex;
using BravaRex.Common;
using Xunit;

namespace BackEnd.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartServesEveryEndpointToPipeClientsUntilStopped()
        {
            var server = new TestServer(start: true);
            using (server)
            {
                Assert.Contains("Core Server Initialized", server.Log);
                Assert.True(server.Client<IXtuServiceInfo>("serviceInfoServiceHost").Connect());
                Assert.Equal(6, server.Client<IXtuTuning>("tuningServiceHost").GetControlIds().Count);
                Assert.Equal(3, server.Client<IXtuMonitoring>("monitoringServiceHost").GetMonitorIds().Count);
                Assert.True(server.Client<IXtuEvents>("xtuEventServiceHost").Connect(Process.GetCurrentProcess().Id));

                // A service call that throws reaches the client as a fault, and the service goes on.
                var tuning = server.Client<IXtuTuning>("tuningServiceHost");
                Assert.ThrowsAny<FaultException>(() => tuning.ProposeChange(null, null, out var delta, out bool reboot));
                Assert.Equal(40m, tuning.GetTuningControlByID(34));
            }

            var watch = Stopwatch.StartNew();
            Assert.Throws<EndpointNotFoundException>(() => server.Client<IXtuServiceInfo>("serviceInfoServiceHost").Connect());
            Assert.True(watch.ElapsedMilliseconds < 5000);
        }

        [Fact]
        public void StartupChecksTheMutexAndActivatesTheRoleAtOnce()
        {
            var watch = Stopwatch.StartNew();
            using (var server = new TestServer())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000);
                Assert.Contains("Mutex initialized and acquisition callback registered", server.Log);
                Assert.Contains("XTU role activated in IPF", server.Log);
                Assert.False(server.StopRequested);
            }
        }

        [Fact]
        public void AnotherProcessAcquiringTheMutexStopsTheService()
        {
            using (var server = new TestServer(start: true))
            {
                server.AcquireMutexElsewhere();

                Assert.True(TestServer.Eventually(() => server.StopRequested));
                Assert.Contains("Another process has acquired the performance tuning application mutex - shutting down service", server.Log);
            }
        }

        [Fact]
        public void MutexHeldByAnotherLiveProcessStopsStartup()
        {
            using (var holder = new TestServer())
            {
                holder.AcquireMutexElsewhere();
                using (var server = new TestServer())
                {
                    Assert.True(server.StopRequested);
                    Assert.Contains("Performance tuning application mutex has already been acquired - service is shutting down", server.Log);
                    Assert.Null(server.Core.ServiceInformation);
                    Assert.Null(server.Core.Tuning);
                }
            }
        }

        [Fact]
        public void MonitoringClientsHoldTheMutexUntilTheLastExits()
        {
            using (var server = new TestServer())
            {
                IAppMutex appMutex = IoC.Resolve<IAppMutex>();
                Process client = server.Spawn("sleep", "30");

                Assert.True(server.Core.Monitoring.Connect(client.Id));
                Assert.True(appMutex.QueryLockState());
                Assert.True(server.Core.Monitoring.IsRunning());

                client.Kill();
                Assert.True(TestServer.Eventually(() => !appMutex.QueryLockState()));
                Assert.False(server.Core.Monitoring.IsRunning());
                Assert.False(server.StopRequested);
            }
        }
    }
}
