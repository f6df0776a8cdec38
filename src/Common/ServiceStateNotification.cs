using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace BravaRex.Common
{
    public interface IServiceStateNotification
    {
        /// <summary>
        /// Raised when the service is about to shut down.
        /// </summary>
        event EventHandler OnServicePreShutDown;

        /// <summary>
        /// Registers an action to run when the system wakes from sleep.
        /// </summary>
        void RegisterWakeFinalizer(Action finalizer);

        /// <summary>
        /// Registers an action to run when the system is going to sleep.
        /// </summary>
        void RegisterSleepPreparer(Action preparer);
    }

    /// <summary>
    /// Tells the service's parts of shutdown, sleep and wake; sleep and wake come from the
    /// operating system's power mode events.
    /// </summary>
    public sealed class ServiceStateNotification : IServiceStateNotification, IDisposable
    {
        public static ServiceStateNotification Instance { get; } = new ServiceStateNotification();

        private readonly List<Action> wakeFinalizers = new List<Action>();
        private readonly List<Action> sleepPreparers = new List<Action>();
        private bool disposed;

        private ServiceStateNotification()
        {
            SystemEvents.PowerModeChanged += this.OnPowerModeChanged;
        }

        public event EventHandler OnServicePreShutDown = delegate { };

        public void RegisterWakeFinalizer(Action finalizer)
        {
            lock (this.wakeFinalizers)
            {
                this.wakeFinalizers.Add(finalizer);
            }
        }

        public void RegisterSleepPreparer(Action preparer)
        {
            lock (this.sleepPreparers)
            {
                this.sleepPreparers.Add(preparer);
            }
        }

        public void NotifyServiceShutDown()
        {
            this.OnServicePreShutDown(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                SystemEvents.PowerModeChanged -= this.OnPowerModeChanged;
                this.disposed = true;
            }
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                Run(this.sleepPreparers);
            }
            else if (e.Mode == PowerModes.Resume)
            {
                Run(this.wakeFinalizers);
            }
        }

        private static void Run(List<Action> actions)
        {
            lock (actions)
            {
                foreach (Action action in actions)
                {
                    action();
                }
            }
        }
    }
}
