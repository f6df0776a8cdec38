// Stand-in for the hardware services library and the processor it describes: reads the
// simulated machine from the simulator file (stubs/system.txt) instead of asking the driver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    public enum IpfRegistryInjectionStatus
    {
        Success,
        FailedOld,
        FailedOther,
    }

    public interface IIpfRegistryInjection
    {
        IpfRegistryInjectionStatus Status { get; }

        void ActivateXTURoleInIPF(int retries, int retryInterval);
    }

    /// <summary>
    /// A tuning control as the processor defines it; its supported values run from Min to Max by Step.
    /// </summary>
    public class TuningControlDefinition
    {
        public uint Id { get; set; }
        public decimal Default { get; set; }
        public decimal AtBoot { get; set; }
        public decimal Min { get; set; }
        public decimal Step { get; set; }
        public decimal Max { get; set; }
        public bool Settable { get; set; }
        public bool Enabled { get; set; }
        public bool RebootRequired { get; set; }
        public bool IsFavoredCore { get; set; }
        public bool IsRatio { get; set; }

        public List<decimal> SupportedValues
        {
            get
            {
                var values = new List<decimal>();
                for (decimal value = this.Min; value <= this.Max; value += this.Step)
                {
                    values.Add(value);
                }
                return values;
            }
        }
    }

    public interface IHardwareServices
    {
        List<TuningControlDefinition> TuningControls { get; }
        List<HardwareMonitorData> Monitors { get; }
        /// <summary>Each monitor's reading, keyed by monitor id</summary>
        Dictionary<uint, decimal> MonitorReadings { get; }
        int ProcessorFamily { get; }
        decimal CoreVoltage { get; }
        /// <summary>Null when the driver can't report them</summary>
        SystemCompatibility? CompatibilityFlags { get; }
        bool WatchdogRunning { get; }
        /// <summary>Whether each hardware write is logged</summary>
        bool RecordingEnabled { get; }
    }

    /// <summary>
    /// The simulated machine. The file holds one entry a line ('#' starts a comment):
    /// control id default boot min:step:max flags (s settable, e enabled, r needs reboot,
    /// f favored core, c core ratio, - none); monitor id min max reading; family n;
    /// corevoltage v; compatibility flags; watchdog 0|1.
    /// </summary>
    public class SimulatedHardwareServices : IHardwareServices
    {
        public SimulatedHardwareServices(string simulatorFile, bool recordingEnabled)
        {
            this.RecordingEnabled = recordingEnabled;
            foreach (string line in File.ReadAllLines(simulatorFile))
            {
                string[] f = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0)
                {
                    continue;
                }

                switch (f[0])
                {
                    case "control":
                        string[] range = f[4].Split(':');
                        this.TuningControls.Add(new TuningControlDefinition
                        {
                            Id = uint.Parse(f[1]),
                            Default = Number(f[2]),
                            AtBoot = Number(f[3]),
                            Min = Number(range[0]),
                            Step = Number(range[1]),
                            Max = Number(range[2]),
                            Settable = f[5].Contains('s'),
                            Enabled = f[5].Contains('e'),
                            RebootRequired = f[5].Contains('r'),
                            IsFavoredCore = f[5].Contains('f'),
                            IsRatio = f[5].Contains('c'),
                        });
                        break;
                    case "monitor":
                        this.Monitors.Add(new HardwareMonitorData { MonitorId = uint.Parse(f[1]), Min = Number(f[2]), Max = Number(f[3]) });
                        this.MonitorReadings[uint.Parse(f[1])] = Number(f[4]);
                        break;
                    case "family":
                        this.ProcessorFamily = int.Parse(f[1]);
                        break;
                    case "corevoltage":
                        this.CoreVoltage = Number(f[1]);
                        break;
                    case "compatibility":
                        this.CompatibilityFlags = (SystemCompatibility)ulong.Parse(f[1]);
                        break;
                    case "watchdog":
                        this.WatchdogRunning = f[1] != "0";
                        break;
                    default:
                        throw new InvalidDataException("Unknown simulator entry: " + line);
                }
            }
        }

        public List<TuningControlDefinition> TuningControls { get; } = new List<TuningControlDefinition>();
        public List<HardwareMonitorData> Monitors { get; } = new List<HardwareMonitorData>();
        public Dictionary<uint, decimal> MonitorReadings { get; } = new Dictionary<uint, decimal>();
        public int ProcessorFamily { get; private set; }
        public decimal CoreVoltage { get; private set; }
        public SystemCompatibility? CompatibilityFlags { get; private set; }
        public bool WatchdogRunning { get; private set; }
        public bool RecordingEnabled { get; private set; }

        private static decimal Number(string text)
        {
            return decimal.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    public static class LibraryInitializer
    {
        public static void Initialize(List<ConfigurationParameter> parameters)
        {
            string simulatorFile = (string)parameters.First(p => p.ParameterName == "simulatorFile").ParameterValue;
            bool recording = Equals(parameters.FirstOrDefault(p => p.ParameterName == "enableHardwareRecording")?.ParameterValue, true);
            Log.LogInformation("Reading simulated hardware from {0}", simulatorFile);
            IoC.RegisterInstance<IHardwareServices>(new SimulatedHardwareServices(simulatorFile, recording));
        }
    }
}
