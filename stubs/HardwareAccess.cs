// Stand-in for the hardware access library and the processor's registers: holds the simulated
// machine's current values in memory, starting at the boot values of stubs/system.txt.
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    public interface IHardwareAccess
    {
        decimal Read(uint controlId);
        void Write(uint controlId, decimal value);
        /// <summary>The control's value counted in its steps, as the processor's mailbox holds it</summary>
        uint ReadMailbox(uint controlId);
        decimal ReadMonitor(uint monitorId);
        void RequestRestart();
        bool RestartRequested { get; }
    }

    public class SimulatedHardwareAccess : IHardwareAccess
    {
        private readonly IHardwareServices services;
        private readonly Dictionary<uint, decimal> values;

        public SimulatedHardwareAccess(IHardwareServices services)
        {
            this.services = services;
            this.values = services.TuningControls.ToDictionary(c => c.Id, c => c.AtBoot);
        }

        public bool RestartRequested { get; private set; }

        public decimal Read(uint controlId)
        {
            lock (this.values)
            {
                return this.values[controlId];
            }
        }

        public void Write(uint controlId, decimal value)
        {
            if (this.services.RecordingEnabled)
            {
                Log.LogInformation("Hardware write: control {0} = {1}", controlId, value);
            }

            lock (this.values)
            {
                this.values[controlId] = value;
            }
        }

        public uint ReadMailbox(uint controlId)
        {
            decimal step = this.services.TuningControls.First(c => c.Id == controlId).Step;
            // Negative values are held in two's complement, as the mailbox does.
            return unchecked((uint)(int)decimal.Round(this.Read(controlId) / step));
        }

        public decimal ReadMonitor(uint monitorId)
        {
            return this.services.MonitorReadings[monitorId];
        }

        public void RequestRestart()
        {
            Log.LogImportant("Hardware: system restart requested");
            this.RestartRequested = true;
        }
    }

    public static class LibraryInitializer
    {
        public static void Initialize(List<ConfigurationParameter> parameters)
        {
            IoC.RegisterSingleton<IHardwareAccess, SimulatedHardwareAccess>();
        }
    }
}
