/*
 * Runs a background thread that reads every monitor once per polling period and stores the latest
 * reading per monitor id; Start while running and Stop while stopped do nothing, and both are
 * guarded by a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Polls every monitor of the processor once a polling period while running.
    /// </summary>
    public class Monitoring : IMonitoring
    {
        private readonly IHardwareAccess hardwareAccess;
        private readonly object syncLock = new object();
        private ManualResetEvent stopPolling;
        /// <summary>
        /// Milliseconds, as passed to WaitOne.
        /// </summary>
        private int pollingPeriod = 1000;

        public Monitoring(IHardwareServices hardwareServices, IHardwareAccess hardwareAccess)
        {
            this.hardwareAccess = hardwareAccess;
            this.AvailableControls = hardwareServices.Monitors;
        }

        public event Action XtuMonitorReset = delegate { };

        public IEnumerable<HardwareMonitorData> AvailableControls { get; }

        public IDictionary<uint, decimal> CurrentValues { get; } = new ConcurrentDictionary<uint, decimal>();

        public bool IsRunning
        {
            // Running means a stop event is held; Stop drops it at once, while the thread ends
            // after its current wait or read pass.
            get { return this.stopPolling != null; }
        }

        public void Start()
        {
            lock (this.syncLock)
            {
                if (this.stopPolling == null)
                {
                    // Each run gets its own event captured by its thread, so a quick Stop then
                    // Start signals the old thread without stopping the new one.
                    var stop = new ManualResetEvent(false);
                    new Thread(() => this.Poll(stop)) { IsBackground = true, Name = "Monitor polling" }.Start();
                    this.stopPolling = stop;
                }
            }
        }

        public void Stop()
        {
            lock (this.syncLock)
            {
                this.stopPolling?.Set();
                this.stopPolling = null;
            }
        }

        public void UpdatePollingPeriod(int period)
        {
            this.pollingPeriod = period;
            this.CurrentValues.Clear();
            // Readings from the old period are dropped before listeners are told of the reset.
            this.XtuMonitorReset();
        }

        public int GetPollingPeriod()
        {
            return this.pollingPeriod;
        }

        private void Poll(ManualResetEvent stop)
        {
            // The wait comes before the first read, so readings appear one period after Start; the
            // period is reread each loop, so a new one applies from the next wait.
            while (!stop.WaitOne(this.pollingPeriod))
            {
                foreach (HardwareMonitorData monitor in this.AvailableControls)
                {
                    this.CurrentValues[monitor.MonitorId] = this.hardwareAccess.ReadMonitor(monitor.MonitorId);
                }
            }
        }
    }
}
