using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// This class provides support for XTU Monitoring. The class has an internal reference to the
    /// loaded monitoring control which provides the hardware support for this functionality.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class XtuMonitoringImpl : IXtuMonitoring, IDisposable
    {
       
        private XtuApplication.IMonitoring monitoringService;        
        private AppMutex.IAppMutex appMutex;       
        /// <summary>
        /// Unnamed, so it only orders threads inside this process. A mutex is owned by the thread
        /// that waited on it and must be released on that thread, so every wait here is released in
        /// the same method.
        /// </summary>
        private Mutex connectionMutex;
        /// <summary>
        /// Client process ids added by Connect. A process that connects twice is listed twice, and
        /// its exit removes every copy.
        /// </summary>
        private List<int> processesConnected = new List<int>();
        private bool disposed = false;

        /// <summary>
        /// One Start or Stop request, recorded with the client that made it. When a client exits,
        /// the newest remaining entry decides whether monitoring runs.
        /// </summary>
        private class MonitorStack
        {
            public MonitorStack(int pID, bool pstatus)
            {
                ProcessId = pID;
                Status = pstatus;
            }
            public int ProcessId { get; set; }
            public bool Status { get; set; }
        }

        /// <summary>
        /// Grows on every Start, every Stop and every Connect that starts monitoring. Entries leave
        /// only when their process exits. It is read and changed only while connectionMutex is
        /// held.
        /// </summary>
        private List<MonitorStack> monitorTraceStack = new List<MonitorStack>();

        /// <summary>
        /// Constructor builds XTU Monitoring based on provided monitoing interface implementation.
        /// </summary>
        /// <param name="monitoring">Monitoring interface implementation to power this functionality</param>
        /// <param name="appMutex">AppMutex to attempt to acquire whenever a new client attempts to monitor. </param>
        public XtuMonitoringImpl(XtuApplication.IMonitoring monitoring, AppMutex.IAppMutex appMutex)
        {
            // InstanceContextMode.Single makes this one instance shared by all clients, so the
            // lists above are guarded by connectionMutex.
            this.appMutex = appMutex;
            monitoringService = monitoring;
            connectionMutex = new Mutex();            
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~XtuMonitoringImpl()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This updates the XTU Logging status.
        /// </summary>
        /// <param name="isDisable"></param>
        public void UpdateLoggingStatus(bool isDisable)
        {
            BravaRex.Common.Log.DisableXtuLogging(isDisable);
        }

        /// <summary>
        /// Returns a list of monitors managed by XtuMonitoringImpl.
        /// </summary>
        /// <returns>The list of monitors.</returns>
        public List<XtuMonitorData> GetMonitorIds()
        {
            // A control that fails conversion still yields an entry, the default XtuMonitorData,
            // so the result has one item per available control.
            var getMonitors = from v in monitoringService.AvailableControls
                              select (ConvertMonitorData(v));

            return getMonitors.ToList();            
        }

        /// <summary>
        /// This function is used to see XTU service availability
        /// </summary>
        public void Ping()
        {
        }

        /// <summary>
        /// Starts monitoring.
        /// </summary>
        /// <param name="processId">
        /// Process Id of the client requesting the Start. The Process Id represents the client that will be related to this step on the monitorStacktrace.
        /// </param>
        /// <remarks>
        /// Monitoring is applied per "connection" to this class, that is the monitor will start when the
        /// first client connects, and it will stop when the last client disconnects.
        /// This allow a client to make a number of calls for initialization without having
        /// undesired monitoring events occur between calls.
        /// This also allows multiple clients to use this simultaneously.
        /// </remarks>
        public void Start(int processId)
        {
            // Holding the mutex keeps the service call and the stack entry in the same order
            // relative to concurrent Connect and exit handling.
            connectionMutex.WaitOne();
            try
            {
                // Called even when monitoring already runs, and the entry below is pushed either
                // way.
                monitoringService.Start();
                BravaRex.Common.Log.LogInformation("Adding monitorTraceStack {0} , {1}", processId, "true");
                monitorTraceStack.Add(new MonitorStack(processId, true));
            }
            finally
            {
                connectionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Update XTU Polling period
        /// </summary>
        /// <param name="period"></param>
        public void UpdatePollingPeriod(int period)
        {
            monitoringService.UpdatePollingPeriod(period);
        }

        /// <summary>
        /// Return current Polling Period.
        /// </summary>
        /// <returns></returns>
        public int GetPollingPeriod()
        {
            return monitoringService.GetPollingPeriod();
        }

        /// <summary>
        /// Stop monitoring.
        /// </summary>
        /// <param name="processId">
        /// Process Id of the client requesting the Stop. The Process Id represents the client that will be related to this stop step on the monitorStacktrace.
        /// </param>
        /// <remarks>
        /// Monitoring is applied per "connection" to this class, that is the monitor will start when the
        /// first client connects, and it will stop when the last client disconnects.
        /// This allow a client to make a number of calls for initialization without having
        /// undesired monitoring events occur between calls.
        /// </remarks>
        public void Stop(int processId)
        {
            connectionMutex.WaitOne();
            try
            {
                // Stops monitoring for every client at once. The false entry lets a later client
                // exit restore this state while it is the newest.
                monitoringService.Stop();

                BravaRex.Common.Log.LogInformation("Adding monitorTraceStack {0} , {1}", processId, "false");
                monitorTraceStack.Add(new MonitorStack(processId, false));
            }
            finally
            {
                connectionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns whether monitoring is currently running.
        /// </summary>
        /// <returns>Whether monitoring is currently running.</returns>
        public bool IsRunning()
        {
            return monitoringService.IsRunning;
        }

        /// <summary>
        /// Gets value of monitor by requested Id. Value may not be available immediately after monitoring is ran
        /// until polling occurs and has time to complete. The MonitorIsReady function is provided to validate
        /// whether a monitor sample is available.
        /// </summary>
        /// <param name="id">Id of monitor to retrieve</param>
        /// <returns>Monitor value if requested Id is valid and value available, of 0 otherwise.</returns>
        public decimal GetValue(uint id)
        {
            // A missing id returns 0, which cannot be told from a real reading of 0.
            // MonitorIsReady separates the two.
            if (monitoringService.CurrentValues.ContainsKey(id))
            {
                return monitoringService.CurrentValues[id];
            }

            return 0m;
        }

        /// <summary>
        /// Gets all values currently available from XTU Monitoring.
        /// </summary>
        /// <returns>A dictionary of monitorids keyed to monitor result values. Result values currently not available are represented by 0, please use MonitorIsReady to verify a value is ready.</returns>
        public Dictionary<uint, decimal> GetValues()
        {
            // ToDictionary builds a new dictionary, so the caller gets a snapshot that later
            // polling does not alter.
            return monitoringService.CurrentValues.ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// Returns whether a requested monitor id is ready to return a value.
        /// </summary>
        /// <param name="id">Id of monitor to check</param>
        /// <returns>If monitor id is ready to retrieve a monitor value</returns>
        public bool MonitorIsReady(uint id)
        {
            if (monitoringService.CurrentValues.ContainsKey(id))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Implementation of interface to connect to XTU Monitoring interface. This a managed connection,
        /// XTU Monitoring will be started and stopped by the first and last client connecting to the service.
        /// </summary>
        /// <returns>Whether connection to the XTU Monitoring interface was successful</returns>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework",
            Justification = ".NET 3.5 Framework is a prerequisite for this application.")]
        public bool Connect(int processId)
        {
            // Waits at most 5000 ms. On timeout the client is told the connection failed and
            // nothing is recorded.
            if (connectionMutex.WaitOne(5000))
            {
                try
                {
                    BravaRex.Common.Log.LogImportant("Process connected for monitoring, id: " + processId);
                    // Looked up first: an id of no live process throws before anything changes.
                    Process p = Process.GetProcessById(processId);

                    // Only a connect that finds monitoring stopped takes the app lock and starts
                    // it. The lock is released when the connected list empties.
                    if (!monitoringService.IsRunning)
                    {
                        appMutex.AcquireLock();
                        monitoringService.Start();
                        BravaRex.Common.Log.LogInformation("Adding default monitorTraceStack {0} , {1}", processId, "true");
                        monitorTraceStack.Add(new MonitorStack(processId, true));
                    }
                    // The exit handler needs connectionMutex, so it cannot look at the list before
                    // this add.
                    processesConnected.Add(processId);

                    // Exited is raised only while EnableRaisingEvents is true. The handler runs on
                    // another thread and takes connectionMutex itself.
                    p.EnableRaisingEvents = true;
                    p.Exited += Process_Disconnect;

                    return true;
                }
                finally
                {
                    connectionMutex.ReleaseMutex();
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Internal Dispose method.
        /// </summary>
        /// <param name="disposing">Whether disposal is being run from Dispose instead of the finalizer thread</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases anything. On the finalizer path the mutex and
            // service may already be finalized, so only the flag is set.
            if (!disposed && disposing)
            {
                // Closed first, so a disconnect callback that arrives later fails on the mutex
                // with ObjectDisposedException, which Process_Disconnect catches.
                connectionMutex.Close();
                processesConnected.Clear();
                monitoringService.Stop();
            }
            // Set on both paths so that Process_Disconnect ignores exits after disposal or
            // finalization.
            disposed = true;
        }

        /// <summary>
        /// Converts XtuHardware MonitorData object to class serializable across XTU IPC.
        /// </summary>
        /// <param name="monitor">MonitorData to convert</param>
        /// <returns>Serializable monitorData object matching the provided monitor  </returns>
        private static XtuMonitorData ConvertMonitorData(BravaRex.Common.HardwareMonitorData monitor)
        {
            try
            {
                return new XtuMonitorData()
                {
                    Id = monitor.MonitorId,
                    Minimum = monitor.Min,
                    Maximum = monitor.Max,
                };
            }
            catch (Exception ex)
            {
                BravaRex.Common.Log.LogError(ex + "Exception creating monitor");
                return default(XtuMonitorData);
            }

        }

        /// <summary>
        /// When a client process exits, releases its connection to the XTU Monitoring service, if the last client disconnects
        /// monitoring and all XTU AppMutex locks will be released.
        /// </summary>
        private void Process_Disconnect(Object sender, EventArgs e)
        {            
            // Checked both before and after waiting, because Dispose can run while this thread
            // waits for the lock.
            if (disposed)
                return;

            try
            {
                if (connectionMutex.WaitOne(5000, true))
                {
                    // Always verify connectionMutex is valid        
                    if (disposed)
                    {
                        // The lock was acquired, so it has to be released before returning.
                        connectionMutex.ReleaseMutex();
                        return;
                    }

                    var proc = (Process)sender;
                    // Only a process confirmed as exited is removed from the connected list.
                    if (proc.HasExited)
                    {
                        if (processesConnected.Contains(proc.Id))
                        {
                            // RemoveAll drops every copy of the id left by repeated Connect calls.
                            processesConnected.RemoveAll(v => v == proc.Id);
                            BravaRex.Common.Log.LogInformation("Process disconnected from monitoring, id: " + proc.Id);
                            UpdateMonitorTraceStack(proc);
                        }
                    }
                    // The Process obtained in Connect is disposed here, after its id has been
                    // read.
                    proc.Dispose();

                    // Last client gone: monitoring stops and the app lock taken by the first
                    // Connect is released.
                    if (processesConnected.Count == 0)
                    {
                        BravaRex.Common.Log.LogInformation("Zero connected processes for monitoring - stopping monitoring thread and releasing the performance app mutex");
                        monitoringService.Stop();
                        appMutex.ReleaseLock();
                    }

                    connectionMutex.ReleaseMutex();
                }
            }
            catch (ObjectDisposedException)
            {
                // Expected during XTU shutdown: the Process.Exited callback may fire on a
                // ThreadPool thread after Dispose() has already run. The guards above
                // (disposed flag check, connectionMutex.Close()) handle this, but if a
                // TOCTOU race still escapes them, swallow it here to prevent the
                // exception from propagating on a background thread and crashing the process.
                BravaRex.Common.Log.LogInformation("Process_Disconnect called after disposal - ignoring during shutdown");
            }
        }
        /// <summary>
        /// Removes every entry of the exiting process. After each removal it starts or stops
        /// monitoring to match the newest remaining entry. Example: with [A:true, B:false, A:true]
        /// and A exiting, the first A is removed (newest A:true, Start), then the last A (newest
        /// B:false, Stop). That leaves [B:false] with monitoring stopped. An empty stack changes
        /// nothing.
        /// </summary>
        private void UpdateMonitorTraceStack(Process proc)
        {
            for (int i = 0; i < monitorTraceStack.Count; i++)
            {
                if (monitorTraceStack[i].ProcessId == proc.Id)
                {
                    BravaRex.Common.Log.LogInformation("Removed monitorTraceStack {0}", proc.Id);
                    // The post-decrement makes the loop's increment land back on the slot the next
                    // entry shifted into.
                    monitorTraceStack.RemoveAt(i--);
                    if (monitorTraceStack.Count > 0)
                    {
                        if (monitorTraceStack[monitorTraceStack.Count - 1].Status)
                        {
                            BravaRex.Common.Log.LogInformation("Starting Cause {0}", monitorTraceStack[monitorTraceStack.Count - 1].ProcessId);
                            monitoringService.Start();
                        }
                        else
                        {
                            BravaRex.Common.Log.LogInformation("Stopping Cause {0}", monitorTraceStack[monitorTraceStack.Count - 1].ProcessId);
                            monitoringService.Stop();
                        }
                    }
                }
            }
        }
    }
}
