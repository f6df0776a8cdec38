/*
 * Keeps one in-memory record per tuning control, with the value on the hardware (Active) and a
 * pending value (Proposed). ProposeChange validates and stages values, and ActivateChanges writes
 * the differing ones to hardware and saves them, at once or after a delay, as the user's values;
 * Apply chains the two for internal callers. Speed optimization and ratio characterization take
 * their values from a sectioned manifest file or from snapshots, and restore at boot (service
 * only) and after wake replay saved values. Most control state changes under one lock, while
 * events are raised outside it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareServices;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Tuning of the processor's controls: changes are proposed, then activated on the hardware
    /// and, after the tuning delay, committed as the user's values.
    /// </summary>
    public class Tuning : ITuning
    {
        /// <summary>
        /// Persisted as semicolon-separated id:value pairs with invariant-culture decimals, e.g.
        /// 3:1.5;5:42.
        /// </summary>
        private const string UserValuesSetting = "UserValues";
        /// <summary>
        /// Holds the last applied IsoType as an integer string; empty means optimization is off.
        /// </summary>
        private const string IsoActiveSetting = "IsoActive";
        /// <summary>
        /// Manifest section read for the AI optimizer's base values.
        /// </summary>
        private const string AiBaseSection = "AiBase";

        private readonly IHardwareServices hardwareServices;
        private readonly IHardwareAccess hardwareAccess;
        private readonly IApplicationPersistence persistence;
        private readonly IServiceInformation serviceInformation;
        /// <summary>
        /// Keyed by control id and built once in the constructor, so controls never appear or
        /// disappear later.
        /// </summary>
        private readonly Dictionary<uint, ProposableTuningControl> controls;
        private readonly object syncLock = new object();
        private readonly string manifestFile = Path.Combine(FileSystemCommon.IntelAppDataDirectory, "manifest.txt");
        private bool restoreAtSuspend;
        private List<uint> restoreExcludeControlList;
        private List<uint> restoreControlList;
        /// <summary>
        /// Kept in memory only, so after a service restart TurnOffSpeedOptimization falls back to
        /// resetting defaults.
        /// </summary>
        private List<TuningProposal> valuesBeforeOptimization;
        /// <summary>
        /// Filled by the first ratio set in a characterization and cleared once restored.
        /// </summary>
        private List<TuningProposal> ratiosBeforeCharacterization;

        public Tuning(IHardwareServices hardwareServices, IHardwareAccess hardwareAccess, IApplicationPersistence persistence, IServiceInformation serviceInformation, IServiceStateNotification stateNotifier)
        {
            this.hardwareServices = hardwareServices;
            this.hardwareAccess = hardwareAccess;
            this.persistence = persistence;
            this.serviceInformation = serviceInformation;
            // Active and Proposed are both read from the hardware, so no change starts out
            // pending; duplicate ids from the hardware services would make ToDictionary throw.
            this.controls = hardwareServices.TuningControls.ToDictionary(d => d.Id, d => new ProposableTuningControl
            {
                ControlId = d.Id,
                Active = hardwareAccess.Read(d.Id),
                Proposed = hardwareAccess.Read(d.Id),
                Default = d.Default,
                AtBoot = d.AtBoot,
                SupportedValues = d.SupportedValues,
                Settable = d.Settable,
                Enabled = d.Enabled,
                RebootRequired = d.RebootRequired,
                IsFavoredCore = d.IsFavoredCore,
                IsRatio = d.IsRatio,
            });
            // After each wake, RestoreAfterWake may write the active values back.
            stateNotifier.RegisterWakeFinalizer(this.RestoreAfterWake);

            // Runs inside the constructor, so the first resolve of ITuning in the service already
            // restores saved values.
            if (LibraryInitializer.RunningAsService)
            {
                this.RestoreAtBoot();
            }
        }

        public event Action<SdkClientToken> XtuTuningControlReset = delegate { };

        public event Action<IEnumerable<TuningProposalResult>, SdkClientToken> OnTuningProposalChanged = delegate { };

        public IEnumerable<ProposableTuningControl> AvailableControls
        {
            get { return this.controls.Values; }
        }

        public bool DoRestoreUserValuesAtBoot
        {
            // Stored through the service information as the persisted RestoreUserValues setting.
            get { return this.serviceInformation.GetXtuRebootOption(XtuRebootOption.RestoreUserValues); }
            set { this.serviceInformation.SetXtuRebootOption(XtuRebootOption.RestoreUserValues, value); }
        }

        public bool DoRestoreISOAtBoot
        {
            get { return this.serviceInformation.GetXtuRebootOption(XtuRebootOption.RestoreIso); }
            set { this.serviceInformation.SetXtuRebootOption(XtuRebootOption.RestoreIso, value); }
        }

        public TuningResult ProposeChange(List<TuningProposal> proposals, SdkClientToken clientToken, out IList<TuningProposalResult> proposalResults, out bool requiresReboot, bool isProfile)
        {
            proposalResults = null;
            requiresReboot = false;
            lock (this.syncLock)
            {
                foreach (TuningProposal proposal in proposals)
                {
                    // Every proposal is checked before any value is staged, so a list with one bad
                    // entry returns its reason and changes nothing.
                    string reason = this.Validate(proposal);
                    if (reason != null)
                    {
                        Log.LogError("Tuning proposal rejected: " + reason);
                        return new TuningResult(reason);
                    }
                }

                foreach (TuningProposal proposal in proposals)
                {
                    // A control listed twice keeps the later value.
                    this.controls[proposal.ControlId].Proposed = proposal.ProposedValue;
                }

                // Distinct compares control objects, so a duplicated id gives one result entry.
                List<ProposableTuningControl> proposed = proposals.Select(p => this.controls[p.ControlId]).Distinct().ToList();
                proposalResults = proposed.Select(ResultOf).ToList();
                requiresReboot = proposed.Any(c => c.RebootRequired);
            }

            // Raised outside the lock, also for an empty list, which succeeds with no results.
            this.OnTuningProposalChanged(proposalResults, clientToken);
            return TuningResult.Succeeded;
        }

        public TuningResult ActivateChanges(bool forceReboot, int tuningDelay, SdkClientToken clientToken)
        {
            List<ProposableTuningControl> changed;
            lock (this.syncLock)
            {
                // Only differing controls are written; e.g. Active 40 and Proposed 45 writes 45
                // and makes Active 45, while equal controls are skipped.
                changed = this.controls.Values.Where(c => c.Proposed != c.Active).ToList();
                foreach (ProposableTuningControl control in changed)
                {
                    this.hardwareAccess.Write(control.ControlId, control.Proposed);
                    control.Active = control.Proposed;
                }
            }

            Log.LogInformation("Activated {0} tuning changes", changed.Count);
            // Snapshot of what was written, so a later change cannot alter what the delayed commit
            // saves.
            var applied = changed.ToDictionary(c => c.ControlId, c => c.Active);
            if (tuningDelay > 0)
            {
                // tuningDelay is in milliseconds; the commit then runs later, after this method
                // has already returned success.
                Task.Delay(tuningDelay).ContinueWith(t => this.Commit(applied));
            }
            else
            {
                this.Commit(applied);
            }

            // A restart happens only when asked for and at least one written control needs a
            // reboot; forceReboot alone with no such change does nothing.
            if (forceReboot && changed.Any(c => c.RebootRequired))
            {
                this.Reboot();
            }

            return TuningResult.Succeeded;
        }

        public void DiscardChanges(SdkClientToken clientToken, out IList<TuningProposalResult> changeList)
        {
            lock (this.syncLock)
            {
                // Pending values fall back to the active ones; the returned list holds only the
                // controls that had a pending change.
                List<ProposableTuningControl> reset = this.controls.Values.Where(c => c.Proposed != c.Active).ToList();
                reset.ForEach(c => c.Proposed = c.Active);
                changeList = reset.Select(ResultOf).ToList();
            }

            // Raised outside the lock even when nothing was pending.
            this.XtuTuningControlReset(clientToken);
        }

        public void Reboot()
        {
            Log.LogImportant("Restarting the system");
            this.hardwareAccess.RequestRestart();
        }

        public void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> restoreExcludeControlList, List<uint> restoreControlList = null)
        {
            lock (this.syncLock)
            {
                // Only recorded here; RestoreAfterWake reads these on the next wake.
                this.restoreAtSuspend = restoreAtSuspend;
                this.restoreExcludeControlList = restoreExcludeControlList;
                this.restoreControlList = restoreControlList;
            }
        }

        public decimal GetTuningControlByID(uint controlId)
        {
            lock (this.syncLock)
            {
                // An unknown id yields 0 rather than an error.
                return this.controls.TryGetValue(controlId, out ProposableTuningControl control) ? control.Active : 0m;
            }
        }

        public uint GetMailBoxActiveValue(uint controlId)
        {
            return this.hardwareAccess.ReadMailbox(controlId);
        }

        public int GetProcessorFamily()
        {
            return this.hardwareServices.ProcessorFamily;
        }

        public decimal GetCoreVoltageValue()
        {
            return this.hardwareServices.CoreVoltage;
        }

        public void RefreshActiveValuesFromHardwareAccess()
        {
            lock (this.syncLock)
            {
                foreach (ProposableTuningControl control in this.controls.Values)
                {
                    decimal value = this.hardwareAccess.Read(control.ControlId);
                    // A control with no pending change follows the hardware; a pending proposal is
                    // kept and compared against the new active value.
                    if (control.Proposed == control.Active)
                    {
                        control.Proposed = value;
                    }
                    control.Active = value;
                }
            }
        }

        public bool DownloadLatestManifest(int retries)
        {
            string program = typeof(Tuning).Assembly.Location;
            // ManifestUrl comes from the application settings of this assembly's own configuration
            // file.
            string url = ConfigurationManager.OpenExeConfiguration(program).AppSettings.Settings["ManifestUrl"]?.Value;
            // retries counts extra attempts after the first, e.g. 2 allows up to three downloads;
            // each failure is only logged.
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(FileSystemCommon.IntelAppDataDirectory);
                    using (var client = new WebClient())
                    {
                        // The URL is resolved against the assembly's path, so a relative value
                        // names a file beside it and an absolute one is used unchanged.
                        client.DownloadFile(new Uri(new Uri(program), url), this.manifestFile);
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Log.LogWarning("Speed optimizer manifest download failed: " + e.Message);
                }
            }
            return false;
        }

        public List<TuningProposal> GetSpeedOptimizerValues(IsoType isoType)
        {
            // The enum name is the section name, e.g. IsoCore reads the [IsoCore] section.
            return this.ReadManifestSection(isoType.ToString());
        }

        public List<TuningProposal> GetAiOptimizerBaseValues()
        {
            return this.ReadManifestSection(AiBaseSection);
        }

        /// <returns>-1 without optimizer values or on failure, 1 when optimized, 0 when only checked and not optimized</returns>
        public int PerformSpeedOptimization(bool optimizedCheckOnly, int isoType, SdkClientToken clientToken)
        {
            List<TuningProposal> values = this.GetSpeedOptimizerValues((IsoType)isoType);
            // No manifest or no matching section gives null and an empty section gives an empty
            // list; both count as failure.
            if (values == null || values.Count == 0)
            {
                return -1;
            }

            // Already optimized when every manifest value equals the active one; nothing is
            // applied or recorded then.
            if (values.All(v => this.GetTuningControlByID(v.ControlId) == v.ProposedValue))
            {
                return 1;
            }

            if (optimizedCheckOnly)
            {
                return 0;
            }

            // Active values are captured before applying so TurnOffSpeedOptimization can put them
            // back.
            List<TuningProposal> previous = values.Select(v => new TuningProposal { ControlId = v.ControlId, ProposedValue = this.GetTuningControlByID(v.ControlId) }).ToList();
            if (!(bool)this.Apply(values, clientToken))
            {
                return -1;
            }

            this.valuesBeforeOptimization = previous;
            // Recorded so RestoreAtBoot can repeat the same optimization after a restart.
            this.persistence.SetValue(IsoActiveSetting, isoType.ToString(CultureInfo.InvariantCulture));
            return 1;
        }

        /// <returns>0 when turned off, -1 on failure</returns>
        public int TurnOffSpeedOptimization(bool restorePreviousSettings, SdkClientToken clientToken)
        {
            List<TuningProposal> values = this.valuesBeforeOptimization;
            // Without a saved snapshot, or when not asked to restore, each settable, enabled
            // control that differs from its default is set back to the default.
            if (!restorePreviousSettings || values == null)
            {
                lock (this.syncLock)
                {
                    values = this.controls.Values.Where(c => c.Settable && c.Enabled && c.Active != c.Default)
                        .Select(c => new TuningProposal { ControlId = c.ControlId, ProposedValue = c.Default }).ToList();
                }
            }

            if (!(bool)this.Apply(values, clientToken))
            {
                return -1;
            }

            this.valuesBeforeOptimization = null;
            // An empty IsoActive makes RestoreAtBoot skip the optimization.
            this.persistence.SetValue(IsoActiveSetting, string.Empty);
            return 0;
        }

        public TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio, SdkClientToken clientToken, bool forceAcRatios)
        {
            List<ProposableTuningControl> ratios;
            lock (this.syncLock)
            {
                ratios = this.controls.Values.Where(c => c.IsRatio).ToList();
            }

            if (isFirstRatio)
            {
                // Only the first call saves, so later calls in the same sequence don't overwrite
                // the original ratios.
                this.ratiosBeforeCharacterization = ratios.Select(c => new TuningProposal { ControlId = c.ControlId, ProposedValue = c.Active }).ToList();
            }

            // When any ratio control is a favored core, only favored cores get the ratio unless
            // forceAcRatios is set; e.g. ratios A, B and C with only B favored sets B alone.
            if (!forceAcRatios && ratios.Any(c => c.IsFavoredCore))
            {
                ratios = ratios.Where(c => c.IsFavoredCore).ToList();
            }

            return this.Apply(ratios.Select(c => new TuningProposal { ControlId = c.ControlId, ProposedValue = ratio }).ToList(), clientToken);
        }

        public TuningResult RestoreRatiosAfterCharacterization(SdkClientToken clientToken)
        {
            if (this.ratiosBeforeCharacterization == null)
            {
                return new TuningResult("No ratios were saved before characterization");
            }

            TuningResult result = this.Apply(this.ratiosBeforeCharacterization, clientToken);
            // The snapshot is kept on failure so the restore can be tried again.
            if ((bool)result)
            {
                this.ratiosBeforeCharacterization = null;
            }
            return result;
        }

        private static TuningProposalResult ResultOf(ProposableTuningControl control)
        {
            return new TuningProposalResult
            {
                ControlId = control.ControlId,
                ProposedValue = control.Proposed,
                Enabled = control.Enabled,
                RebootRequired = control.RebootRequired,
            };
        }

        private string Validate(TuningProposal proposal)
        {
            // Checks run in this order and the first failure's text is returned; null means the
            // proposal is valid.
            if (!this.controls.TryGetValue(proposal.ControlId, out ProposableTuningControl control))
            {
                return string.Format("Control {0} does not exist", proposal.ControlId);
            }
            if (!control.Settable)
            {
                return string.Format("Control {0} is read-only", proposal.ControlId);
            }
            if (!control.Enabled)
            {
                return string.Format("Control {0} is disabled", proposal.ControlId);
            }
            // Values must match an entry exactly; decimal equality ignores trailing zeros, so 45.0
            // matches 45.
            if (!control.SupportedValues.Contains(proposal.ProposedValue))
            {
                return string.Format(CultureInfo.InvariantCulture, "Control {0} does not support the value {1}", proposal.ControlId, proposal.ProposedValue);
            }
            return null;
        }

        /// <summary>
        /// Proposes the values and activates them at once; a rejected proposal changes nothing.
        /// </summary>
        private TuningResult Apply(List<TuningProposal> values, SdkClientToken clientToken)
        {
            TuningResult result = this.ProposeChange(values, clientToken, out IList<TuningProposalResult> results, out bool requiresReboot, false);
            // Activates with no forced reboot and zero delay, so applied values are committed at
            // once; the proposal results are discarded.
            return (bool)result ? this.ActivateChanges(false, 0, clientToken) : result;
        }

        /// <summary>
        /// Persists the applied values as the user's values.
        /// </summary>
        private void Commit(Dictionary<uint, decimal> applied)
        {
            lock (this.syncLock)
            {
                // Merges into the saved values so controls outside this activation keep their
                // entries; e.g. saved 3:1.5 plus applied 5→42 stores both.
                Dictionary<uint, decimal> userValues = this.ReadUserValues();
                foreach (var value in applied)
                {
                    userValues[value.Key] = value.Value;
                }
                this.persistence.SetValue(UserValuesSetting, string.Join(";", userValues.Select(v => v.Key + ":" + v.Value.ToString(CultureInfo.InvariantCulture))));
            }
            Log.LogInformation("Committed {0} tuning values", applied.Count);
        }

        private Dictionary<uint, decimal> ReadUserValues()
        {
            string setting = this.persistence.GetValue(UserValuesSetting) ?? string.Empty;
            // A missing or empty setting gives an empty dictionary; each entry splits at ':' into
            // an id and an invariant-culture decimal.
            return setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split(':'))
                .ToDictionary(v => uint.Parse(v[0]), v => decimal.Parse(v[1], CultureInfo.InvariantCulture));
        }

        private List<TuningProposal> ReadManifestSection(string section)
        {
            if (!File.Exists(this.manifestFile))
            {
                return null;
            }

            List<TuningProposal> values = null;
            bool inSection = false;
            foreach (string line in File.ReadAllLines(this.manifestFile).Select(l => l.Trim()))
            {
                // A header line switches sections; entering the wanted section starts a new list,
                // so a repeated section replaces the earlier values.
                if (line.StartsWith("["))
                {
                    inSection = line == "[" + section + "]";
                    values = inSection ? new List<TuningProposal>() : values;
                }
                else if (inSection && line.Contains('='))
                {
                    // e.g. 12=45 within the section adds a proposal for control 12 with value 45.
                    string[] pair = line.Split('=');
                    values.Add(new TuningProposal { ControlId = uint.Parse(pair[0]), ProposedValue = decimal.Parse(pair[1], CultureInfo.InvariantCulture) });
                }
            }
            // null when the section never appears.
            return values;
        }

        private void RestoreAtBoot()
        {
            // Boot restores are attributed to the service's own process id.
            var token = new SdkClientToken { ProcessId = Process.GetCurrentProcess().Id };
            // User values are applied first, then the optimization, which can override some of
            // them.
            if (this.DoRestoreUserValuesAtBoot)
            {
                List<TuningProposal> userValues = this.ReadUserValues().Select(v => new TuningProposal { ControlId = v.Key, ProposedValue = v.Value }).ToList();
                Log.LogImportant("Restoring {0} user tuning values at boot", userValues.Count);
                this.Apply(userValues, token);
            }

            string isoType = this.persistence.GetValue(IsoActiveSetting);
            if (this.DoRestoreISOAtBoot && !string.IsNullOrEmpty(isoType))
            {
                Log.LogImportant("Restoring speed optimization at boot");
                // The stored string came from PerformSpeedOptimization's integer IsoType.
                this.PerformSpeedOptimization(false, int.Parse(isoType, CultureInfo.InvariantCulture), token);
            }
        }

        private void RestoreAfterWake()
        {
            lock (this.syncLock)
            {
                if (!this.restoreAtSuspend)
                {
                    return;
                }

                foreach (ProposableTuningControl control in this.controls.Values)
                {
                    // A null or empty include list covers every control and the exclude list wins
                    // over it; e.g. include {1,2} with exclude {2} writes only control 1.
                    bool included = this.restoreControlList == null || this.restoreControlList.Count == 0 || this.restoreControlList.Contains(control.ControlId);
                    bool excluded = this.restoreExcludeControlList != null && this.restoreExcludeControlList.Contains(control.ControlId);
                    if (control.Settable && included && !excluded)
                    {
                        // The cached active value is rewritten without rereading hardware or
                        // changing any stored value.
                        this.hardwareAccess.Write(control.ControlId, control.Active);
                    }
                }
            }
            Log.LogInformation("Tuning values restored after wake");
        }
    }
}
