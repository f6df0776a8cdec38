/*
 * WCF service contracts for service information, event polling, monitoring and tuning, plus the
 * data contracts they exchange. ICoreServer matches the calls Program makes on its server:
 * Initialize, then Start, then Stop once ServiceStopRequested fires or Ctrl+C is pressed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using BravaRex.Common;
using BravaRex.XtuApplication;

namespace BravaRex.Core.Server
{
    /// <summary>
    /// The server as the program that hosts it sees it.
    /// </summary>
    public interface ICoreServer
    {
        /// <summary>
        /// Program sets its stop event from this, so raising it ends the host's wait and leads to
        /// Stop.
        /// </summary>
        event Action ServiceStopRequested;

        /// <summary>
        /// Program calls this before Start, with a runningAsService parameter meant for every
        /// library.
        /// </summary>
        void Initialize(List<ConfigurationParameter> configList);

        void Start();

        void Stop();
    }

    [ServiceContract]
    public interface IXtuServiceInfo
    {
        [OperationContract] void CheckForIsoSupportWithRegistryKey();
        [OperationContract] string LookupItem(string itemId);
        [OperationContract] bool Connect();
        [OperationContract] bool IsWatchdogRunning();
        [OperationContract] List<string> GenerateFeatureIssueList();
        /// <summary>
        /// Same shape as IServiceInformation's reboot-option pair, which ServiceInformation keeps
        /// as True or False settings named after the option.
        /// </summary>
        [OperationContract] bool GetXtuRebootOption(XtuRebootOption rebootOption);
        [OperationContract] void SetXtuRebootOption(XtuRebootOption rebootOption, bool val);
    }

    [ServiceContract]
    public interface IXtuEvents
    {
        [OperationContract] KeyValuePair<string, string> GetNextEvent(int processId);
        [OperationContract] bool Connect(int processId);
    }

    [ServiceContract]
    public interface IXtuMonitoring
    {
        [OperationContract] void UpdateLoggingStatus(bool isDisable);
        [OperationContract] List<XtuMonitorData> GetMonitorIds();
        [OperationContract] void Ping();
        [OperationContract] void Start(int processId);
        [OperationContract] void UpdatePollingPeriod(int period);
        [OperationContract] int GetPollingPeriod();
        [OperationContract] void Stop(int processId);
        [OperationContract] bool IsRunning();
        [OperationContract] decimal GetValue(uint id);
        [OperationContract] Dictionary<uint, decimal> GetValues();
        [OperationContract] bool MonitorIsReady(uint id);
        [OperationContract] bool Connect(int processId);
    }

    [ServiceContract]
    public interface IXtuTuning
    {
        [OperationContract] bool Connect();
        [OperationContract] void Disconnect();
        [OperationContract] void Restart();
        /// <summary>
        /// ITuning.SetSuspendRestoreOptions takes the same lists; there a null or empty include
        /// list restores every settable control that is not excluded.
        /// </summary>
        [OperationContract] void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> restoreExcludeControlList);
        [OperationContract] void SetSuspendRestoreIncludeList(bool restoreAtSuspend, List<uint> restoreExcludeControlList, List<uint> restoreControlList);
        [OperationContract] bool GetDoRestoreUserValuesOnBoot();
        [OperationContract] void SetDoRestoreUserValuesOnBoot(bool val);
        [OperationContract] bool GetDoISOOnBoot();
        [OperationContract] void SetDoISOOnBoot(bool val);
        [OperationContract] List<XtuTuningControl> GetAllControls();
        [OperationContract] List<uint> GetControlIds();
        [OperationContract] XtuTuningControl GetControl(uint id);
        [OperationContract] void DiscardChanges(SdkClientToken clientToken, out List<XtuTuningProposalResult> changeList);
        /// <summary>
        /// The parameters follow ITuning.ProposeChange, where a single invalid proposal rejects the
        /// whole list.
        /// </summary>
        [OperationContract] TuningResult ProposeChange(List<XtuTuningProposal> proposals, SdkClientToken clientToken, out List<XtuTuningProposalResult> proposalDelta, out bool requiresReboot, bool isProfile = false);
        /// <summary>
        /// ITuning.ActivateChanges takes the same values; there tuningDelay is the milliseconds
        /// before activated values are saved as the user's values, and forceReboot restarts only
        /// when a changed control needs a reboot.
        /// </summary>
        [OperationContract] TuningResult ApplyChanges(bool forceReboot, int tuningDelay, SdkClientToken clientToken);
        [OperationContract] decimal GetTuningControlByID(uint controlID);
        [OperationContract] int GetProcessorFamily();
        [OperationContract] decimal GetCoreVoltageValue();
        [OperationContract] uint GetMailBoxActiveValue(uint id);
        /// <summary>
        /// ITuning.PerformSpeedOptimization returns -1 without manifest values or on failure, 1
        /// when optimized and 0 when only checked; this variant carries no isoType.
        /// </summary>
        [OperationContract] int PerformSpeedOptimization(bool optimizedCheckOnly, SdkClientToken clientToken);
        [OperationContract] int PerformTypedSpeedOptimization(bool optimizedCheckOnly, int isoType, SdkClientToken clientToken);
        [OperationContract] bool ApplyBootValues(SdkClientToken clientToken);
        [OperationContract] bool DownloadLatestManifest();
        [OperationContract] int TurnOffSpeedOptimization(bool restorePreviousSettings, SdkClientToken clientToken);
        /// <summary>
        /// Defaults to IsoCore, which is also the name of the manifest section Tuning reads for it.
        /// </summary>
        [OperationContract] List<XtuTuningProposal> GetSpeedOptimizerValues(IsoType isoType = IsoType.IsoCore);
        [OperationContract] List<XtuTuningProposal> GetAiOptimizerBaseValues();
        /// <summary>
        /// Used together with RestoreRatiosAfterCharacterization: in Tuning the call with
        /// isFirstRatio true saves the current ratios that the restore puts back.
        /// </summary>
        [OperationContract] TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio, SdkClientToken clientToken, bool forceAcRatios = false);
        [OperationContract] TuningResult RestoreRatiosAfterCharacterization(SdkClientToken clientToken);
        [OperationContract] void RefreshActiveValuesFromHardwareAccess();
    }

    /// <summary>
    /// Mirrors the fields of ProposableTuningControl, where Active is what the hardware holds,
    /// Proposed is pending until activation and only SupportedValues pass validation.
    /// </summary>
    [DataContract]
    public class XtuTuningControl
    {
        [DataMember] public uint Id { get; set; }
        [DataMember] public decimal ActiveValue { get; set; }
        [DataMember] public decimal ProposedValue { get; set; }
        [DataMember] public decimal DefaultValue { get; set; }
        [DataMember] public decimal BootValue { get; set; }
        [DataMember] public bool ReadOnly { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public bool RequiresReboot { get; set; }
        [DataMember] public bool IsFavoredCore { get; set; }
        [DataMember] public List<decimal> SupportedValues { get; set; }
    }

    [DataContract]
    public class XtuTuningProposal
    {
        [DataMember] public uint Id { get; set; }
        [DataMember] public decimal Value { get; set; }
    }

    /// <summary>
    /// Reports a control's proposed value after a proposal, with whether it is enabled and whether
    /// the change needs a reboot.
    /// </summary>
    [DataContract]
    public class XtuTuningProposalResult
    {
        [DataMember] public uint Id { get; set; }
        [DataMember] public decimal Value { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public bool RebootRequired { get; set; }
    }

    /// <summary>
    /// A monitor's id and its value range, the same data as HardwareMonitorData under other names.
    /// </summary>
    [DataContract]
    public class XtuMonitorData
    {
        [DataMember] public uint Id { get; set; }
        [DataMember] public decimal Minimum { get; set; }
        [DataMember] public decimal Maximum { get; set; }
    }
}
