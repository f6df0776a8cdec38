using System;

namespace BravaRex.Common
{
    public class HardwareMonitorData
    {
        public uint MonitorId { get; set; }

        public decimal Min { get; set; }

        public decimal Max { get; set; }
    }

    /// <summary>
    /// Restore-at-boot settings; each name is also the persisted setting's name.
    /// </summary>
    public enum XtuRebootOption
    {
        RestoreUserValues,
        RestoreIso,
    }

    /// <summary>
    /// Windows features that the tuning driver can't work beside.
    /// </summary>
    [Flags]
    public enum SystemCompatibility : ulong
    {
        Ok = 0,
        HyperV = 1,
        VirtualizationBasedSecurity = 2,
        MemoryIntegrity = 4,
        QueryFailed = 1UL << 63,
    }
}
