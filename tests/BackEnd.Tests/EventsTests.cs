/*
 * Checks how the service queues events for each client process. Each connected process id has its
 * own queue, read one event at a time with GetNextEvent, which returns a pair of nulls when
 * nothing is queued or the id is unknown. Tuning changes reach every client except the proposer,
 * in the order they happen. Polling period changes and system sleep and wake reach every connected
 * client, and a client's queue is dropped once its process exits.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BravaRex.Core.Server;
using BravaRex.XtuApplication;
using Microsoft.Win32;
using Xunit;

namespace BackEnd.Tests
{
    public class EventsTests
    {
        private static readonly int ThisProcess = Process.GetCurrentProcess().Id;
        private static readonly KeyValuePair<string, string> NoEvent = new KeyValuePair<string, string>(null, null);

        [Fact]
        public void TuningEventsReachOnlyTheOtherClientsInOrder()
        {
            using (var server = new TestServer())
            {
                // A child process that sleeps for 30 seconds acts as a second live client, since
                // connections are tracked by process id.
                int other = server.Spawn("sleep", "30").Id;
                server.Core.XtuResetEvents.Connect(ThisProcess);
                server.Core.XtuResetEvents.Connect(other);
                // The token names this test process as the proposer, which is why this process
                // later receives none of the tuning events.
                var token = new SdkClientToken { ProcessId = ThisProcess };

                server.Core.Tuning.ProposeChange(new List<XtuTuningProposal>
                {
                    new XtuTuningProposal { Id = 34, Value = 44 },
                    new XtuTuningProposal { Id = 85, Value = -0.05m },
                }, token, out var delta, out bool reboot);
                server.Core.Tuning.DiscardChanges(token, out var reset);

                // The proposal event lists each proposed id and value in order, each followed by
                // two more fields and a semicolon. The discard event has no payload.
                Assert.Equal(new KeyValuePair<string, string>("E5", "34|44|1|0;85|-0.05|1|0;"), server.Core.XtuResetEvents.GetNextEvent(other));
                Assert.Equal(new KeyValuePair<string, string>("E2", null), server.Core.XtuResetEvents.GetNextEvent(other));
                Assert.Equal(NoEvent, server.Core.XtuResetEvents.GetNextEvent(other));
                Assert.Equal(NoEvent, server.Core.XtuResetEvents.GetNextEvent(ThisProcess));
            }
        }

        [Fact]
        public void PollingPeriodChangeReachesEveryClient()
        {
            using (var server = new TestServer())
            {
                int other = server.Spawn("sleep", "30").Id;
                server.Core.XtuResetEvents.Connect(ThisProcess);
                server.Core.XtuResetEvents.Connect(other);

                server.Core.Monitoring.UpdatePollingPeriod(500);

                Assert.Equal("E3", server.Core.XtuResetEvents.GetNextEvent(ThisProcess).Key);
                Assert.Equal("E3", server.Core.XtuResetEvents.GetNextEvent(other).Key);
                // An id that never connected gets the empty pair rather than an error.
                Assert.Equal(NoEvent, server.Core.XtuResetEvents.GetNextEvent(4242424));
            }
        }

        [Fact]
        public void ExitedClientLosesItsQueue()
        {
            using (var server = new TestServer())
            {
                Process other = server.Spawn("sleep", "30");
                server.Core.XtuResetEvents.Connect(other.Id);

                other.Kill();
                // The exit is noticed asynchronously, so the log is polled until the disconnect
                // line appears before the next event is raised.
                Assert.True(TestServer.Eventually(() => server.Log.Contains("disconnected from Xtu Events, id: " + other.Id)));
                server.Core.Monitoring.UpdatePollingPeriod(500);
                Assert.Equal(NoEvent, server.Core.XtuResetEvents.GetNextEvent(other.Id));
            }
        }

        [Fact]
        public void SleepAndWakeOfTheSystemAreQueued()
        {
            using (var server = new TestServer())
            {
                server.Core.XtuResetEvents.Connect(ThisProcess);
                TestServer.PowerModeChanged(PowerModes.Suspend);
                TestServer.PowerModeChanged(PowerModes.Resume);

                // Suspend and resume come out of the queue in the order they were raised, E7 then
                // E6.
                Assert.Equal("E7", server.Core.XtuResetEvents.GetNextEvent(ThisProcess).Key);
                Assert.Equal("E6", server.Core.XtuResetEvents.GetNextEvent(ThisProcess).Key);
            }
        }
    }
}
