using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using BravaRex.Common;
using BravaRex.XtuApplication;
using Unity;

namespace BravaRex.Core.Server
{

    /// <summary>
    /// Provides implementation of IXtuTuning interface, defining remotable functionality for clients to use
    /// XTU tuning support.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, MaxItemsInObjectGraph = int.MaxValue)]
    public class XtuTuningImpl : IXtuTuning
    {
        /// <summary>
        /// InstanceContextMode.Single shares this instance among all clients. MaxItemsInObjectGraph
        /// is raised to int.MaxValue so large control lists can be serialized in one reply.
        /// </summary>
        private ITuning tuningService;
        private ISecurityCheck securityCheck;

        /// <summary>
        /// Constructor builds XTU Tuning based on provided tuning interface implementation.
        /// </summary>
        /// <param name="tuning">Tuning interface implementation to power this functionality</param>
        /// <param name="securityCheck">Security check implementation to validate client authorization</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification="Validation handled by assertion")]
        public XtuTuningImpl(ITuning tuning, ISecurityCheck securityCheck)
        {
            Contract.Assert(tuning != null, "Provided tuning parameter must not be null");
            Contract.Assert(tuning.AvailableControls != null, "Tuning's available controls property must not be null");
            Contract.Assert(securityCheck != null, "Security check must not be null");

            tuningService = tuning;
            this.securityCheck = securityCheck;
        }

        /// <summary>
        /// Injection method called by Unity after construction. Only logs the initialization.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic",
    Justification = "Item is a placeholder")]
        [InjectionMethod]
        public void Initialize()
        {
            BravaRex.Common.Log.LogImportant("Xtu Tuning init called");
        }

        /// <summary>
        /// Implementation of interface to connect to XTU Tuning interface.
        /// This is a stateless connection - only tracked to manage connection for specific clients.
        /// </summary>
        public bool Connect()
        {
            BravaRex.Common.Log.LogImportant("XTU Tuning Connect called");
            // The connection is stateless, so each privileged method below checks administrative
            // privilege again instead of relying on Connect.
            securityCheck.AssertAdministrativePrivilege();
            return true;
        }

        /// <summary>
        /// No tracking of connections currently being done; connection is stateless.
        /// </summary>
        public void Disconnect()
        {
            return;
        }

        /// <summary>
        /// Executes a system restart.
        /// </summary>
        public void Restart()
        {
            BravaRex.Common.Log.LogInformation("XTUTuning Restart Called");
            securityCheck.AssertAdministrativePrivilege();
            tuningService.Reboot();
        }

        /// <summary>
        /// Sets options for suspend and restore.
        /// </summary>
        /// <param name="restoreAtSuspend">Whether to restore at suspend</param>
        /// <param name="restoreExcludeControlList">List of controls to exclude from suspend/restore</param>
        public void SetSuspendRestoreOptions(bool restoreAtSuspend, List<uint> restoreExcludeControlList)
        {
            securityCheck.AssertAdministrativePrivilege();
            tuningService.SetSuspendRestoreOptions(restoreAtSuspend, restoreExcludeControlList);
        }

        public void SetSuspendRestoreIncludeList(bool restoreAtSuspend, List<uint> restoreExcludeControlList, List<uint> restoreControlList)
        {
            securityCheck.AssertAdministrativePrivilege();
            tuningService.SetSuspendRestoreOptions(restoreAtSuspend, restoreExcludeControlList , restoreControlList);
        }

        public bool GetDoRestoreUserValuesOnBoot()
        {
            return tuningService.DoRestoreUserValuesAtBoot;
        }

        public void SetDoRestoreUserValuesOnBoot(bool val)
        {
            securityCheck.AssertAdministrativePrivilege();
            tuningService.DoRestoreUserValuesAtBoot = val;
        }

        public bool GetDoISOOnBoot()
        {
            return tuningService.DoRestoreISOAtBoot;
        }

        public void SetDoISOOnBoot(bool val)
        {
            securityCheck.AssertAdministrativePrivilege();
            tuningService.DoRestoreISOAtBoot = val;
        }


        /// <summary>
        /// Returns a list of tuning controls managed by XtuTuningImpl.
        /// </summary>
        /// <returns>The list of tuning controls.</returns>
        public List<XtuTuningControl> GetAllControls()
        {
            BravaRex.Common.Log.LogInformation("XTU Service: XTUTuning GetAllControls Called");
            securityCheck.AssertAdministrativePrivilege();

            // Each control is converted on its own. One that fails shows up as the default
            // XtuTuningControl instead of failing the whole list.
            return tuningService.AvailableControls.Select(v => ConvertTuningControl(v)).ToList();
        }


        /// <summary>
        /// Returns a list of tuning controls managed by XtuTuning.
        /// </summary>
        /// <returns>The list of tuning control ids.</returns>
        public List<uint> GetControlIds()
        {
            securityCheck.AssertAdministrativePrivilege();
            return tuningService.AvailableControls.Select(v => v.ControlId).ToList();
        }

        public XtuTuningControl GetControl(uint id)
        {
            securityCheck.AssertAdministrativePrivilege();
            // An unknown id gives null from FirstOrDefault, which ConvertTuningControl logs and
            // turns into the default XtuTuningControl.
            return ConvertTuningControl(tuningService.AvailableControls.FirstOrDefault(v => v.ControlId == id));
        }


        /// <summary>
        /// Discards the changes to tuning overriding any proposals in-progress.
        /// </summary>
        /// <param name="clientToken">Token of SDK Client discarding changes</param>
        /// <param name="changeList">Changes that were reverted</param>
        public void DiscardChanges(SdkClientToken clientToken, out List<XtuTuningProposalResult> changeList)
        {
            BravaRex.Common.Log.LogInformation("XTU Tuning DiscardChanges called");
            securityCheck.AssertAdministrativePrivilege();

            IList<TuningProposalResult> result = null;
            tuningService.DiscardChanges(clientToken, out result);

            // The service must fill the out list. It is then mapped one result per control, with
            // ControlId becoming Id and ProposedValue becoming Value.
            Contract.Assert(result != null, "Returned change list must not be null");

            changeList = new List<XtuTuningProposalResult>(from v in result
                                                           select new XtuTuningProposalResult()
                                                           {
                                                               Id = v.ControlId,
                                                               Value = v.ProposedValue,
                                                               Enabled = v.Enabled,
                                                               RebootRequired = v.RebootRequired,
                                                           });           
        }
        
        /// <summary>
        /// Proposes a change to the changeList.
        /// </summary>
        /// <param name="proposals">List of id/proposed value pairs.</param>
        /// <param name="clientToken">Token of SDK Client proposing the change</param>
        /// <param name="proposalDelta">Resulting change list of applying the proposals.</param>
        /// <param name="requiresReboot">Whether proposals require a reboot to activate</param>
        /// <param name="isProfile">True if this is an XTU AC/DC profile for XTU System Tray and CTDP station management</param>
        /// <returns>The change set resulting from applying current proposals and/or rejecting proposals.</returns>
        public TuningResult ProposeChange(List<XtuTuningProposal> proposals,
            SdkClientToken clientToken, out List<XtuTuningProposalResult> proposalDelta, 
            out bool requiresReboot, bool isProfile = false)
        {
            BravaRex.Common.Log.LogInformation("XTU Tuning Propose Change called");
            securityCheck.AssertAdministrativePrivilege();

            // The privilege check comes first, so an unauthorized caller is rejected before
            // arguments are validated.
            if (proposals == null)
            {
                BravaRex.Common.Log.LogError("NULL proposal list passed to XTU Tuning propose change");
                throw new ArgumentNullException("proposals", "Provided proposals collection must not be null");
            }

            // Only Id and Value are passed to the service, in the caller's order.
            List<TuningProposal> tuningProposals = new List<TuningProposal>(from v in proposals
                                                                            select new TuningProposal()
                                                                            {
                                                                                ControlId = v.Id,
                                                                                ProposedValue = v.Value
                                                                            });
            IList<TuningProposalResult> proposalResultList = null;
            TuningResult ret = tuningService.ProposeChange(tuningProposals, clientToken, out proposalResultList, out requiresReboot, isProfile);
            
            // A null result list from the service is passed on as null, not as an empty list.
            proposalDelta = (proposalResultList == null) ? null : new List<XtuTuningProposalResult>(
                from v in proposalResultList
                select new XtuTuningProposalResult()
                {
                    Id = v.ControlId,
                    Value = v.ProposedValue,
                    Enabled = v.Enabled,
                    RebootRequired = v.RebootRequired
                });

            return ret;
        }

        /// <summary>
        /// Applies the tuning proposed changes currently on the proposed changeList.
        /// </summary>
        /// <param name="forceReboot">Whether the system should be rebooted if there are any changes that require rebooting</param>
        /// <param name="tuningDelay">Controls the length of time to hold the tuning change before automatically committing. If the
        /// user accepts the tuning change then it is automatically committed. A value of 0 indicates there is no delay.</param>
        /// <param name="clientToken">Token of SDK Client applying proposed changes</param>
        /// <returns>Indicator of whether the tuning change was validated and applied.</returns>
        public TuningResult ApplyChanges(bool forceReboot, int tuningDelay, SdkClientToken clientToken)
        {
            BravaRex.Common.Log.LogInformation("APPLYFLOW: Server-side apply started.");
            // Timing starts before the privilege check, so the logged time includes it. Example:
            // 1.25 s elapsed is logged as 1250ms.
            DateTime start = DateTime.Now;
            securityCheck.AssertAdministrativePrivilege();

            TuningResult ret = tuningService.ActivateChanges(forceReboot, tuningDelay, clientToken);
            BravaRex.Common.Log.LogInformation(string.Format("APPLYFLOW: Server-side apply finished. {0}ms.", (DateTime.Now - start).TotalMilliseconds));
            return ret;
        }


        /// <summary>
        /// return the value of the specified control by controlID
        /// </summary>
        /// <param name="controlID">ID of control to retrieve</param>
        /// <returns>value of the specified control</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            return tuningService.GetTuningControlByID(controlID);
        }

        public int GetProcessorFamily()
        {
            return tuningService.GetProcessorFamily();
        }

    #region Private Services Methods

        /// <summary>
        /// Converts XtuHardware TuningControl object to class serializable across XTU IPC.
        /// </summary>
        /// <param name="control">TuningControl to convert</param>
        /// <returns>Copy of provided TuningControl without a reference to the hardware service.</returns>
        private static XtuTuningControl ConvertTuningControl(ProposableTuningControl control)
        {
            // Starts empty so that a control with null SupportedValues is sent with an empty list,
            // never null.
            List<decimal> supportedValues = new List<decimal>();

            try
            {
                // Null arrives here from GetControl when the id is unknown.
                if (control == null)
                {
                    BravaRex.Common.Log.LogError("Null controll passed to XTU Tuning ConvertTuningControl");
                    return default(XtuTuningControl);
                }

                if (control.SupportedValues != null)
                {
                    // ToList copies the values, so the result holds no reference back to the
                    // hardware control.
                    supportedValues = control.SupportedValues.ToList();
                }

                // ReadOnly is the inverse of Settable. The other fields map one to one.
                var xtuControl = new XtuTuningControl()
                {
                    Id = control.ControlId,
                    ActiveValue = control.Active,
                    ProposedValue = control.Proposed,
                    DefaultValue = control.Default,
                    ReadOnly = !control.Settable,
                    Enabled = control.Enabled,
                    RequiresReboot = control.RebootRequired,
                    BootValue = control.AtBoot,
                    SupportedValues = supportedValues,
                    IsFavoredCore = control.IsFavoredCore
                    
                };

                return xtuControl;

            }
            catch (Exception ex)
            {
                // Any failure while reading control properties is logged, and the default
                // XtuTuningControl is returned.
                BravaRex.Common.Log.LogError(ex + "Exception creating control");
                return default(XtuTuningControl);
            }
        }
    #endregion

        public decimal GetCoreVoltageValue()
        {
            return tuningService.GetCoreVoltageValue();
        }

        /// <summary>
        /// Get the current mailbox value based on control Id
        /// </summary>
        /// <param name="id">configurable Parameter</param>
        /// <returns>Current mailbox value for id.</returns>
        public uint GetMailBoxActiveValue(uint id)
        {
            return tuningService.GetMailBoxActiveValue(id);
        }

        /// <summary>
        /// Implementation of speed optimization service interface to perform speed optimization.
        /// </summary>
        /// <param name="optimizedCheckOnly">Indicates to simply check whether the system is already optimized</param>
        /// <returns>Indication of whether system is already optimized or speed optimizer settings have been applied (0=unoptimized, 1=optimized, -1=error)</returns>
        public int PerformSpeedOptimization(bool optimizedCheckOnly, SdkClientToken clientToken)
        {
            // Plain speed optimization is the typed call with IsoCore, and the privilege check
            // happens there.
            return PerformTypedSpeedOptimization(optimizedCheckOnly, (int)IsoType.IsoCore, clientToken);
        }

        public int PerformTypedSpeedOptimization(bool optimizedCheckOnly, int isoType, SdkClientToken clientToken)
        {
            securityCheck.AssertAdministrativePrivilege();
            return tuningService.PerformSpeedOptimization(optimizedCheckOnly, isoType, clientToken);
        }

        /// <summary>
        /// Discards any in-progress changes and re-applies the boot values of all settable controls
        /// whose active value differs from the boot value.
        /// </summary>
        /// <param name="clientToken"></param>
        /// <returns></returns>
        public bool ApplyBootValues(SdkClientToken clientToken)
        {
            // The sequence is discard, propose, reboot check, then activate. Every failure after
            // proposing discards again, so no partial proposal stays pending.
            securityCheck.AssertAdministrativePrivilege();
            // Discard any in-progress changes first...
            IList<TuningProposalResult> changeList;
            // Discarding first keeps proposals pending from earlier calls out of the boot-value
            // proposal.
            tuningService.DiscardChanges(clientToken, out changeList);

            // Picks settable controls whose boot value differs from the active one; the ! negates
            // the Equals result. Example: AtBoot 40 with Active 45 is proposed as 40, while AtBoot
            // 40 with Active 40 is skipped.
            List<TuningProposal> proposalList = new List<TuningProposal>(
                from v in tuningService.AvailableControls
                where (v.Settable && !(v.AtBoot).Equals(v.Active))
                select new TuningProposal() { ControlId = v.ControlId, ProposedValue = v.AtBoot });

            // When nothing differs, this returns true without proposing or activating.
            if (proposalList.Count > 0)
            {
                BravaRex.Common.Log.LogImportant("XtuTuningImpl -> Applying Boot Settings, Total of {0} Changes", proposalList.Count);
                bool requiresRestart;
                TuningResult proposalResult = tuningService.ProposeChange(proposalList, clientToken, out changeList, out requiresRestart, false);
                // Failure is read through TuningResult's explicit bool conversion.
                if (!(bool)proposalResult)
                {
                    BravaRex.Common.Log.LogError("Attempting to restore boot settings failed; proposal reported a failure.");
                    tuningService.DiscardChanges(clientToken, out changeList);
                    return false;
                }
                // Activation below passes forceReboot as false, so a change that needs a reboot
                // could not take effect. It is discarded and reported as a failure.
                if (requiresRestart)
                {
                    BravaRex.Common.Log.LogError("Attempting to restore boot settings failed; to get back to the boot profile would require a reboot. " +
                                                "This is an unexpected configuration.");
                    tuningService.DiscardChanges(clientToken, out changeList);
                    return false;
                }
                TuningResult activationResult = tuningService.ActivateChanges(false, XtuHardwareConstants.XtuTuningDelay, clientToken);
                if (!(bool)activationResult)
                {
                    BravaRex.Common.Log.LogError("Attempting to restore boot settings failed; activate reported a failure.");
                    tuningService.DiscardChanges(clientToken, out changeList);
                    return false;
                }
            }

            return true;
        }

        public bool DownloadLatestManifest()
        {
            return tuningService.DownloadLatestManifest(0);
        }

        public int TurnOffSpeedOptimization(bool restorePreviousSettings, SdkClientToken clientToken)
        {
            securityCheck.AssertAdministrativePrivilege();
            return tuningService.TurnOffSpeedOptimization(restorePreviousSettings, clientToken);
        }

        /// <summary>
        /// A null list gives null back. Otherwise there is one XtuTuningProposal per item, in the
        /// same order.
        /// </summary>
        private List<XtuTuningProposal> ConvertTuningProposalListToXtuTuningProposalList(List<XtuApplication.TuningProposal> tuningProposals)
        {
            List<XtuTuningProposal> ret = null;
            if (tuningProposals != null)
            {
                ret = new List<XtuTuningProposal>();
                foreach (XtuApplication.TuningProposal p in tuningProposals)
                {
                    ret.Add(new XtuTuningProposal()
                    {
                        Id = p.ControlId,
                        Value = p.ProposedValue
                    });
                }
            }
            return ret;
        }

        /// <summary>
        /// Defaults to IsoCore, the same type PerformSpeedOptimization uses.
        /// </summary>
        public List<XtuTuningProposal> GetSpeedOptimizerValues(IsoType isoType = IsoType.IsoCore)
        {
            return ConvertTuningProposalListToXtuTuningProposalList(tuningService.GetSpeedOptimizerValues(isoType));
        }

        public List<XtuTuningProposal> GetAiOptimizerBaseValues()
        {
            return ConvertTuningProposalListToXtuTuningProposalList(tuningService.GetAiOptimizerBaseValues());
        }

        public TuningResult SetRatiosBeforeCharacterization(decimal ratio, bool isFirstRatio, SdkClientToken clientToken, bool forceAcRatios = false)
        {
            securityCheck.AssertAdministrativePrivilege();
            return tuningService.SetRatiosBeforeCharacterization(ratio, isFirstRatio, clientToken, forceAcRatios);
        }

        public TuningResult RestoreRatiosAfterCharacterization(SdkClientToken clientToken)
        {
            securityCheck.AssertAdministrativePrivilege();
            return tuningService.RestoreRatiosAfterCharacterization(clientToken);
        }

        public void RefreshActiveValuesFromHardwareAccess()
        {
            tuningService.RefreshActiveValuesFromHardwareAccess();
        }
    }
}
