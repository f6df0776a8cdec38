/*
 * Contracts of the XtuApplication library: persisted settings, processor tuning, hardware
 * monitoring and service information. Tuning works in two stages, where ProposeChange stages
 * values and ActivateChanges writes them to hardware, and its restore-at-boot flags are persisted
 * through the service information.
 */
using System;
using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Named settings kept across restarts of the service.
    /// </summary>
    public interface IApplicationPersistence
    {
        /// <returns>The setting's value, or null when it was never set</returns>
        string GetValue(string name);

        /// <summary>
        /// In ApplicationPersistence each call rewrites the whole settings file.
        /// </summary>
        void SetValue(string name, string value);
    }

    public interface ITuning
    {
        IEnumerable<ProposableTuningControl> AvailableControls { get; }

        bool DoRestoreUserValuesAtBoot { get; set; }

        bool DoRestoreISOAtBoot { get; set; }

        event Action<SdkClientToken> XtuTuningControlReset;

        event Action<IEnumerable<TuningProposalResult>, SdkClientToken> OnTuningProposalChanged;

        /// <summary>
        /// All proposals are validated before any is staged, so one invalid proposal leaves every
        /// control unchanged and returns a failed result.
        /// </summary>
        TuningResult ProposeChange(List<TuningProposal> proposals, SdkClientToken clientToken, out IList<TuningProposalResult> proposalResults, out bool requiresReboot, bool isProfile);

        /// <summary>
        /// Only controls whose proposed value differs from the active one are written.
        /// </summary>
        TuningResult ActivateChanges(bool forceReboot, int tuningDelay, SdkClientToken clientToken);

        void DiscardChanges(SdkClientToken clientToken, out IList<TuningProposalResult> changeList);

        void Reboot();

        /// <summary>
        /// After a wake the active values are written back; a null or empty include list covers
        /// every settable control, and the exclude list wins over it.
        /// </summary>
        void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> restoreExcludeControlList, List<uint> restoreControlList = null);

        decimal GetTuningControlByID(uint controlId);

        uint GetMailBoxActiveValue(uint controlId);

        int GetProcessorFamily();

        decimal GetCoreVoltageValue();

        void RefreshActiveValuesFromHardwareAccess();

        /// <summary>
        /// retries counts extra attempts, so 2 allows up to three downloads.
        /// </summary>
        bool DownloadLatestManifest(int retries);

        List<TuningProposal> GetSpeedOptimizerValues(IsoType isoType);

        List<TuningProposal> GetAiOptimizerBaseValues();

        /// <summary>
        /// isoType is cast to IsoType, whose name selects the manifest section to apply.
        /// </summary>
        int PerformSpeedOptimization(bool optimizedCheckOnly, int isoType, SdkClientToken clientToken);

        int TurnOffSpeedOptimization(bool restorePreviousSettings, SdkClientToken clientToken);

        TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio, SdkClientToken clientToken, bool forceAcRatios);

        TuningResult RestoreRatiosAfterCharacterization(SdkClientToken clientToken);
    }

    public interface IMonitoring
    {
        IEnumerable<HardwareMonitorData> AvailableControls { get; }

        /// <summary>
        /// The latest reading of each monitor, keyed by monitor id.
        /// </summary>
        IDictionary<uint, decimal> CurrentValues { get; }

        bool IsRunning { get; }

        event Action XtuMonitorReset;

        void Start();

        void Stop();

        /// <summary>
        /// Also clears the current readings and raises XtuMonitorReset.
        /// </summary>
        void UpdatePollingPeriod(int period);

        int GetPollingPeriod();
    }

    public interface IServiceInformation
    {
        Dictionary<string, string> GetServiceInformation();

        /// <summary>
        /// The functions are evaluated by the caller, so each call yields a current value.
        /// </summary>
        Dictionary<string, Func<string>> GetDynamicServiceInformation();

        void CheckForIsoSupportWithRegistryKey();

        bool IsWatchdogRunning();

        List<string> GenerateFeatureIssueList();

        bool GetXtuRebootOption(XtuRebootOption rebootOption);

        void SetXtuRebootOption(XtuRebootOption rebootOption, bool val);
    }
}
