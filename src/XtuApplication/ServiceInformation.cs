/*
 * Collects static facts about the service into a string table, answers live queries through
 * functions, lists detected Windows feature conflicts and stores the boot restore options through
 * the persistence settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.XtuApplication
{
    public class ServiceInformation : IServiceInformation
    {
        private readonly IHardwareServices hardwareServices;
        private readonly IRegistryAbstraction registry;
        private readonly IIpfRegistryInjection ipfInjection;
        private readonly IApplicationPersistence persistence;
        private readonly Dictionary<string, string> items = new Dictionary<string, string>();

        public ServiceInformation(IHardwareServices hardwareServices, IRegistryAbstraction registry, IIpfRegistryInjection ipfInjection, IApplicationPersistence persistence)
        {
            this.hardwareServices = hardwareServices;
            this.registry = registry;
            this.ipfInjection = ipfInjection;
            this.persistence = persistence;

            if (hardwareServices.CompatibilityFlags.HasValue)
            {
                // Stored as the flags' decimal number, e.g. HyperV plus MemoryIntegrity gives "5";
                // no entry is written when the query gave no value.
                this.items["SystemCompatibilityFlags"] = ((ulong)hardwareServices.CompatibilityFlags.Value).ToString(CultureInfo.InvariantCulture);
            }
            this.items["ServiceVersion"] = typeof(ServiceInformation).Assembly.GetName().Version.ToString();
            // IsoSupported is filled in at construction and replaced whenever the contract method
            // is called again.
            this.CheckForIsoSupportWithRegistryKey();
        }

        public Dictionary<string, string> GetServiceInformation()
        {
            lock (this.items)
            {
                // A copy is returned under the lock, so callers get a snapshot that later updates
                // don't touch.
                return new Dictionary<string, string>(this.items);
            }
        }

        public Dictionary<string, Func<string>> GetDynamicServiceInformation()
        {
            return new Dictionary<string, Func<string>>
            {
                { "IpfRoleActivationStatus", () => this.ipfInjection.Status.ToString() },
            };
        }

        public void CheckForIsoSupportWithRegistryKey()
        {
            lock (this.items)
            {
                this.items["IsoSupported"] = this.registry.IsoSupported.ToString();
            }
        }

        public bool IsWatchdogRunning()
        {
            return this.hardwareServices.WatchdogRunning;
        }

        public List<string> GenerateFeatureIssueList()
        {
            SystemCompatibility flags = this.hardwareServices.CompatibilityFlags ?? SystemCompatibility.Ok;
            // Each set flag other than Ok becomes its name: flags 5 give HyperV and
            // MemoryIntegrity, in enum value order, and null flags give an empty list.
            return Enum.GetValues(typeof(SystemCompatibility)).Cast<SystemCompatibility>()
                .Where(feature => feature != SystemCompatibility.Ok && flags.HasFlag(feature))
                .Select(feature => feature.ToString())
                .ToList();
        }

        public bool GetXtuRebootOption(XtuRebootOption rebootOption)
        {
            // Only the exact text True, as written by SetXtuRebootOption, counts; an unset option
            // reads false.
            return this.persistence.GetValue(rebootOption.ToString()) == bool.TrueString;
        }

        public void SetXtuRebootOption(XtuRebootOption rebootOption, bool val)
        {
            this.persistence.SetValue(rebootOption.ToString(), val.ToString());
        }
    }
}
