/*
 * Covers startup and shutdown of the core server: serving each endpoint to pipe clients, the
 * application mutex check and role activation, and initializing straight from a given simulator
 * file. Two tests run the service program under mono as its own process and read its standard
 * output. In those tests, native calls take and release the performance tuning lock from the test
 * process to act as another application. Monitoring clients also take the mutex and give it back
 * when the last one exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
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
                // The counts of six tuning controls and three monitors come from the simulator
                // file.
                Assert.Equal(6, server.Client<IXtuTuning>("tuningServiceHost").GetControlIds().Count);
                Assert.Equal(3, server.Client<IXtuMonitoring>("monitoringServiceHost").GetMonitorIds().Count);
                Assert.True(server.Client<IXtuEvents>("xtuEventServiceHost").Connect(Process.GetCurrentProcess().Id));

                // A service call that throws reaches the client as a fault, and the service goes on.
                var tuning = server.Client<IXtuTuning>("tuningServiceHost");
                Assert.ThrowsAny<FaultException>(() => tuning.ProposeChange(null, null, out var delta, out bool reboot));
                Assert.Equal(40m, tuning.GetTuningControlByID(34));
            }

            var watch = Stopwatch.StartNew();
            // Once the server is disposed the endpoint is gone. The failure must come within five
            // seconds rather than after a long connection timeout.
            Assert.Throws<EndpointNotFoundException>(() => server.Client<IXtuServiceInfo>("serviceInfoServiceHost").Connect());
            Assert.True(watch.ElapsedMilliseconds < 5000);
        }

        [Fact]
        public void StartupChecksTheMutexAndActivatesTheRoleAtOnce()
        {
            var watch = Stopwatch.StartNew();
            using (var server = new TestServer())
            {
                // Construction alone, without start, already checks the mutex and activates the
                // role, and it must do so quickly. StopRequested stays false because no other
                // process holds the mutex.
                Assert.True(watch.ElapsedMilliseconds < 5000);
                Assert.Contains("Mutex initialized and acquisition callback registered", server.Log);
                Assert.Contains("XTU role activated in IPF", server.Log);
                Assert.False(server.StopRequested);
            }
        }

        [Fact]
        public void DirectInitializeReadsTheGivenSimulatorFile()
        {
            string file = Path.Combine(Path.GetTempPath(), "direct-system.txt");
            // A copy of the simulator file with the processor family changed to 7 shows that
            // DirectInitialize reads the file it is given.
            File.WriteAllText(file, File.ReadAllText("system.txt").Replace("family 6", "family 7"));
            using (var core = new CoreServer())
            {
                core.DirectInitialize("HardwareServices", "simulatorFile", file);
                Assert.Equal(7, core.Tuning.GetProcessorFamily());
                core.Stop();
            }
            // The mutex taken during initialization is released explicitly so that it is not left
            // held for the tests that follow.
            IoC.Resolve<IAppMutex>().ReleaseLock();
        }

        /// <summary>
        /// These native calls take and release the performance tuning lock from this test process,
        /// which the service sees as another application holding it.
        /// </summary>
        [DllImport("NativeServiceUtilities.dll")]
        private static extern bool AcquirePerfTuneLock();

        [DllImport("NativeServiceUtilities.dll")]
        private static extern bool ReleasePerfTuneLock();

        /// <summary>The service program in a process of its own, over the simulator file of the tests.</summary>
        private static Process StartService()
        {
            Directory.CreateDirectory(TestServer.DataDirectory);
            // The copy overwrites any earlier one. Standard output is redirected so that the tests
            // can read the service's log lines.
            File.Copy("system.txt", Path.Combine(TestServer.DataDirectory, "system.txt"), true);
            return Process.Start(new ProcessStartInfo("mono", "\"" + typeof(CoreServer).Assembly.Location + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        }

        private static string ReadUntil(Process service, string expected)
        {
            string output = string.Empty;
            // Reading stops as soon as the expected text has been read or the output ends. At the
            // end of output, the text read so far is returned, so the assertion fails rather than
            // the read waiting forever.
            for (string line; !output.Contains(expected) && (line = service.StandardOutput.ReadLine()) != null;)
            {
                output += line + "\n";
            }
            return output;
        }

        [Fact]
        public void AnotherProcessAcquiringTheMutexEndsTheService()
        {
            Process service = StartService();
            try
            {
                Assert.Contains("Starting XTU Events Remoting Service", ReadUntil(service, "Starting XTU Events Remoting Service"));
                // The lock is taken only once the service is fully up, so the shutdown checked
                // here is the one for a lock taken while running, not the startup check.
                AcquirePerfTuneLock();

                Assert.Contains("Another process has acquired the performance tuning application mutex - shutting down service", ReadUntil(service, "shutting down service"));
                Assert.True(service.WaitForExit(10000));
            }
            finally
            {
                // Releasing the lock and killing the service run even when an assertion fails, so
                // neither the lock nor the service process outlives the test.
                ReleasePerfTuneLock();
                if (!service.HasExited)
                {
                    service.Kill();
                }
            }
        }

        [Fact]
        public void MutexHeldByAnotherLiveProcessEndsStartup()
        {
            AcquirePerfTuneLock();
            try
            {
                Process service = StartService();
                // ReadToEnd returns only at the end of the stream, after the service has closed
                // its output.
                string output = service.StandardOutput.ReadToEnd();
                Assert.True(service.WaitForExit(10000));
                Assert.Contains("Performance tuning application mutex has already been acquired - service is shutting down", output);
                // The absence of any remoting service line means startup stopped before any
                // endpoint was opened.
                Assert.DoesNotContain("Remoting Service", output);
            }
            finally
            {
                ReleasePerfTuneLock();
            }
        }

        [Fact]
        public void MonitoringClientsHoldTheMutexUntilTheLastExits()
        {
            using (var server = new TestServer())
            {
                IAppMutex appMutex = IoC.Resolve<IAppMutex>();
                Process client = server.Spawn("sleep", "30");

                // A monitoring client's Connect takes the application mutex, and the lock is given
                // back only after that client exits. The server itself is not asked to stop.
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
