/*
 * Exercises the monitoring service against the tests' simulator file: monitor metadata and polled
 * values, changing the polling period, switching logging, and starting and stopping monitoring.
 * Monitoring runs while connected clients hold it, and they are counted by process id. When a
 * client process exits, its Start and Stop calls leave with it, and monitoring ends after the last
 * client exits.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using BravaRex.Core.Server;
using Xunit;

namespace BackEnd.Tests
{
    public class MonitoringTests
    {
        private static readonly int ThisProcess = Process.GetCurrentProcess().Id;

        [Fact]
        public void PollingReadsEveryMonitorAndANewPeriodResetsTheValues()
        {
            using (var server = new TestServer())
            {
                IXtuMonitoring monitoring = server.Core.Monitoring;
                // Monitor metadata comes from the simulator file, so monitor id 2 reports a
                // maximum of 8000.
                XtuMonitorData frequency = monitoring.GetMonitorIds().Single(m => m.Id == 2);
                Assert.Equal(8000m, frequency.Maximum);

                Assert.True(monitoring.Connect(ThisProcess));
                // Values arrive by polling after Connect, so the test waits for monitor 3 to be
                // ready before reading its value.
                Assert.True(TestServer.Eventually(() => monitoring.MonitorIsReady(3)));
                Assert.Equal(45.5m, monitoring.GetValue(3));
                Assert.Equal(new[] { 1u, 2u, 3u }, monitoring.GetValues().Keys.OrderBy(k => k));
                // An unknown id is never ready and reads as 0 rather than throwing.
                Assert.False(monitoring.MonitorIsReady(99));
                Assert.Equal(0m, monitoring.GetValue(99));

                monitoring.UpdatePollingPeriod(100);
                Assert.Equal(100, monitoring.GetPollingPeriod());
                // A new period clears every stored value at once. The values come back only as
                // polling runs again, checked here until monitor 1 reads 52.
                Assert.Empty(monitoring.GetValues());
                Assert.True(TestServer.Eventually(() => monitoring.GetValue(1) == 52m));
            }
        }

        [Fact]
        public void StartAndStopSwitchMonitoring()
        {
            using (var server = new TestServer())
            {
                IXtuMonitoring monitoring = server.Core.Monitoring;
                monitoring.Ping();
                monitoring.Start(ThisProcess);
                Assert.True(monitoring.IsRunning());
                monitoring.Stop(ThisProcess);
                Assert.False(monitoring.IsRunning());
            }
        }

        [Fact]
        public void LoggingCanBeSwitchedOffAndOn()
        {
            using (var server = new TestServer())
            {
                // As the assertions show, Start writes no monitorTraceStack line while the status
                // set by true holds, and writes one again after the status is set to false.
                server.Core.Monitoring.UpdateLoggingStatus(true);
                server.Core.Monitoring.Start(12345);
                server.Core.Monitoring.UpdateLoggingStatus(false);
                Assert.DoesNotContain("monitorTraceStack 12345", server.Log);

                server.Core.Monitoring.Start(23456);
                Assert.Contains("monitorTraceStack 23456", server.Log);
            }
        }

        [Fact]
        public void ExitedClientsLeaveTheTraceStackWhole()
        {
            using (var server = new TestServer())
            {
                IXtuMonitoring monitoring = server.Core.Monitoring;
                Process first = server.Spawn("sleep", "30");
                Process second = server.Spawn("sleep", "30");
                Process third = server.Spawn("sleep", "30");
                monitoring.Connect(first.Id);
                monitoring.Connect(second.Id);
                monitoring.Connect(third.Id);
                monitoring.Stop(first.Id);
                monitoring.Start(second.Id);

                // The first client's Start and Stop both leave with it, so the second client's
                // exit leaves nothing that stops monitoring for the third.
                first.Kill();
                Assert.True(TestServer.Eventually(() => server.Log.Contains("disconnected from monitoring, id: " + first.Id)));
                second.Kill();
                Assert.True(TestServer.Eventually(() => server.Log.Contains("disconnected from monitoring, id: " + second.Id)));
                // Monitoring is still running after two of the three clients have exited.
                Assert.True(monitoring.IsRunning());

                third.Kill();
                Assert.True(TestServer.Eventually(() => !monitoring.IsRunning()));
            }
        }

        [Fact]
        public void AClientThatIsGoneLeavesNoConnectionBehind()
        {
            using (var server = new TestServer())
            {
                IXtuMonitoring monitoring = server.Core.Monitoring;
                Process gone = server.Spawn("true", "");
                gone.WaitForExit();
                // A process id that has already exited is refused with an ArgumentException, and
                // no connection is kept for it.
                Assert.ThrowsAny<ArgumentException>(() => monitoring.Connect(gone.Id));

                // From another thread, as the connection mutex belongs to the thread that holds it.
                Process client = server.Spawn("sleep", "30");
                Assert.True(Task.Run(() => monitoring.Connect(client.Id)).Result);
                client.Kill();
                // With its only client gone, monitoring stops on its own.
                Assert.True(TestServer.Eventually(() => !monitoring.IsRunning()));
            }
        }
    }
}
