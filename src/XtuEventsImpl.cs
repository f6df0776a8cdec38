/*
 * Keeps one event queue per connected client process and fills the queues from tuning, monitoring,
 * sleep and wake callbacks, so clients poll for events instead of being called back. A client
 * calls Connect with its process id and then calls GetNextEvent repeatedly, receiving one pair of
 * event code and payload per call. Every method here reads or changes the queues inside syncLock,
 * which serializes remoting calls, framework callbacks and process exit notifications. A client's
 * queue is removed when its process exits or replaced when it connects again.
 */
using BravaRex.Common;
using BravaRex.XtuApplication;
using System;
using System.ServiceModel;
using System.Diagnostics;
using System.Linq;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// One instance serves every client, so all clients share the single dictionary of queues
    /// below.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class XtuEventsImpl : IXtuEvents
    {
        private ITuning xtuTuning;
        private IMonitoring xtuMonitoring;
        private Object syncLock = new Object();

        /// <summary>
        /// Maps event names to the short codes sent as the key of each queued pair; the value of
        /// the pair is null for every event except tuning proposal changes.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> eventsDictionary = new System.Collections.Generic.Dictionary<string, string>()
        {
            { "InvalidEvent", "E0" },
            { "XtuTuningControlResetEvent", "E2" },
            { "XtuMonitorResetEvent", "E3" },
            { "OnTuningProposalChanged", "E5" },
            { "XtuWakeFromSleep", "E6" },
            { "XtuGoingToSleep", "E7" }
        };

        /// <summary>
        /// Keyed by client process id; each queue holds pairs of event code and payload in the
        /// order they were raised.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<String, String>>> _clientEventQueues = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<String, String>>>();
        
        public XtuEventsImpl(ITuning tuning, IMonitoring monitoring, IServiceStateNotification stateNotifier)
        {
            this.xtuTuning = tuning;
            this.xtuMonitoring = monitoring;

            //Register with xtuTuning class event
            if (xtuTuning != null)
            {
                xtuTuning.XtuTuningControlReset += XtuTuningControlsReset;
                xtuTuning.OnTuningProposalChanged += OnTuningProposalChanged;
            }

            //Register with xtuMonitoring class event
            if (xtuMonitoring != null)
            {
                xtuMonitoring.XtuMonitorReset += XtuMonitorReset;
            }

            // The wake and sleep callbacks registered here put a wake or sleep event into every
            // connected client's queue.
            stateNotifier.RegisterWakeFinalizer(XtuWakeFromSleep);
            stateNotifier.RegisterSleepPreparer(XtuGoingToSleep);
        }

        public System.Collections.Generic.KeyValuePair<String, String> GetNextEvent(int processId)
        {
            lock (syncLock)
            {
                // A pair with null key and null value is returned both for an unknown or removed
                // process and for an empty queue, so a null key means there is nothing to read.
                if (_clientEventQueues.TryGetValue(processId, out System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<String, String>> eventList))
                {
                    if (eventList.Any())
                    {
                        return eventList.Dequeue();
                    }
                    return new System.Collections.Generic.KeyValuePair<String, String>(null, null);
                }
                return new System.Collections.Generic.KeyValuePair<String, String>(null, null);
            }
        }

        public bool Connect(int processId)
        {
            lock (syncLock)
            {
                Log.LogImportant($"XTU Events connect succesfull with client process Id->{processId}");

                //If process id already exists in the dictionary, remove it.
                if(_clientEventQueues.ContainsKey(processId))
                {
                    // Connecting again with the same id drops the old queue together with any
                    // events still waiting in it.
                    _clientEventQueues.Remove(processId);
                }

                //Initialize Queue for client process
                //1) Register for process exit event
                //2) Add the process id to the dictionary

                //Attach exit event
                Process clientProcess = Process.GetProcessById(processId);
                // Needed for Exited to fire; GetProcessById throws for an unknown id, before the
                // queue is added.
                clientProcess.EnableRaisingEvents = true;
                // Process_Disconnect runs when the client exits and removes its queue.
                clientProcess.Exited += Process_Disconnect;

                _clientEventQueues[processId] = new System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<String, String>>();
                Log.LogImportant($"Number of open clients after connect ->{_clientEventQueues.Count()}");
                return true;
            }
        }

        private void Process_Disconnect(object sender, EventArgs e)
        {
            lock (syncLock)
            {
                Process proc = (Process)sender;
                // The queue is removed only if the process has really exited and still has one;
                // the Process object created in Connect is disposed in either case.
                if (proc.HasExited && _clientEventQueues.ContainsKey(proc.Id))
                {
                    _clientEventQueues.Remove(proc.Id);
                    Log.LogInformation("Process disconnected from Xtu Events, id: " + proc.Id);
                }
                proc.Dispose();
            }
        }

#region handle for events from tuning framework
        //Notify tuning control reset to client
        private void XtuTuningControlsReset(SdkClientToken clientToken)
        {
            lock (syncLock)
            {
                foreach (var clientData in _clientEventQueues)
                {
                    // The client whose process id is in the token is skipped; every other
                    // connected client gets the event.
                    if (clientData.Key == clientToken.ProcessId)
                        continue;

                    Log.LogInformation("Enqueueing XtuTuningControlResetEvent.");
                    clientData.Value.Enqueue(new System.Collections.Generic.KeyValuePair<string, string>(eventsDictionary["XtuTuningControlResetEvent"], null));
                }
            }
        }

        //Notify monitoring control reset to client
        private void XtuMonitorReset()
        {
            lock (syncLock)
            {
                // Monitoring resets carry no client token, so every queue receives this event.
                foreach (var clientData in _clientEventQueues)
                {
                    Log.LogInformation("Enqueueing XtuMonitorResetEvent.");
                    clientData.Value.Enqueue(new System.Collections.Generic.KeyValuePair<string, string>(eventsDictionary["XtuMonitorResetEvent"], null));
                }
            }
        }

        //Notify wake 
        private void XtuWakeFromSleep()
        {
            lock (syncLock)
            {
                foreach (var clientData in _clientEventQueues)
                {
                    Log.LogInformation("Enqueueing XtuWakeFromSleep.");
                    clientData.Value.Enqueue(new System.Collections.Generic.KeyValuePair<string, string>(eventsDictionary["XtuWakeFromSleep"], null));
                }
            }
        }
        
        //Notify going to sleep 
        private void XtuGoingToSleep()
        {
            lock (syncLock)
            {
                foreach (var clientData in _clientEventQueues)
                {
                    Log.LogInformation("Enqueueing XtuGoingToSleep.");
                    clientData.Value.Enqueue(new System.Collections.Generic.KeyValuePair<string, string>(eventsDictionary["XtuGoingToSleep"], null));
                }
            }
        }

        //Notify tuning changes to client
        private void OnTuningProposalChanged(System.Collections.Generic.IEnumerable<TuningProposalResult> proposedChanges, SdkClientToken clientToken)
        {
            lock (syncLock)
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                foreach(var proposedChange in proposedChanges)
                {
                    // Each change becomes ControlId|ProposedValue|Enabled|RebootRequired followed
                    // by a semicolon, with the flags written as 1 or 0 and the value in invariant
                    // culture. For example, control 12 proposed at 1.5, enabled and needing no
                    // reboot, gives 12|1.5|1|0; and the next change is appended directly after it.
                    int enabledInt = proposedChange.Enabled ? 1:0;
                    int rebootRequiredInt = proposedChange.RebootRequired ? 1 : 0;
                    stringBuilder.Append(
                        string.Format("{0}|{1}|{2}|{3};",
                        proposedChange.ControlId,
                        Convert.ToString(proposedChange.ProposedValue,
                            System.Globalization.CultureInfo.InvariantCulture),
                        enabledInt,
                        rebootRequiredInt)
                        );
                }
                // With no proposed changes the payload is an empty string, which is still queued
                // for the other clients.
                var finalResult = stringBuilder.ToString();
                foreach (var clientData in _clientEventQueues)
                {
                    // The client that proposed the change is skipped; each of the others gets the
                    // same payload string.
                    if (clientData.Key == clientToken.ProcessId)
                        continue;

                    Log.LogInformation("Enqueueing OnTuningProposalChanged.");
                    clientData.Value.Enqueue(new System.Collections.Generic.KeyValuePair<string, string>(eventsDictionary["OnTuningProposalChanged"], finalResult));
                }
            }
        }
#endregion
    }
}
