/*
 * Tests the server's tuning interface against the simulated machine, using a fresh TestServer for
 * each test so that settings and the manifest start empty. Propose takes flat id and value pairs,
 * Apply proposes and then applies with no forced reboot and no commit delay, and Active reads
 * active values in the order asked. The assertions fix the baseline of the simulator: controls 34
 * and 35 start at 40 and control 85 at 0. A proposal changes only proposed values, and active
 * values change when the changes are applied, reset, refreshed or restored. Tests that check
 * restoring at start run several servers one after another with keepSettings, so later servers see
 * the settings saved by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using BravaRex.Common;
using BravaRex.Core.Server;
using BravaRex.HardwareAccess;
using BravaRex.XtuApplication;
using Microsoft.Win32;
using Xunit;

namespace BackEnd.Tests
{
    public class TuningTests
    {
        /// <summary>
        /// The token carries this test process's ID, and the same token goes with every tuning
        /// call.
        /// </summary>
        private static readonly SdkClientToken Token = new SdkClientToken { ProcessId = Process.GetCurrentProcess().Id };

        private static TuningResult Propose(TestServer server, params decimal[] idValuePairs)
        {
            var proposals = new List<XtuTuningProposal>();
            // Arguments are read two at a time, so an odd count indexes past the end and throws.
            // For example, (34, 44, 85, -0.05) gives the proposals 34 to 44 and 85 to -0.05.
            for (int i = 0; i < idValuePairs.Length; i += 2)
            {
                proposals.Add(new XtuTuningProposal { Id = (uint)idValuePairs[i], Value = idValuePairs[i + 1] });
            }
            // The changed controls and the reboot flag are discarded; tests that need them call
            // ProposeChange directly.
            return server.Core.Tuning.ProposeChange(proposals, Token, out var delta, out bool reboot);
        }

        private static void Apply(TestServer server, params decimal[] idValuePairs)
        {
            Assert.True((bool)Propose(server, idValuePairs));
            // From the other tests, false means no forced reboot and 0 means the values are
            // committed without delay.
            Assert.True((bool)server.Core.Tuning.ApplyChanges(false, 0, Token));
        }

        private static decimal[] Active(TestServer server, params uint[] ids)
        {
            // Each ID becomes its active value, and an unknown ID gives 0, as
            // MachineFactsComeFromTheHardware shows.
            return ids.Select(server.Core.Tuning.GetTuningControlByID).ToArray();
        }

        [Fact]
        public void ControlsDescribeTheMachine()
        {
            using (var server = new TestServer())
            {
                Assert.True(server.Core.Tuning.Connect());
                // The IDs come back in ascending order, and control 90 is listed even though it is
                // disabled.
                Assert.Equal(new uint[] { 34, 35, 48, 79, 85, 90 }, server.Core.Tuning.GetControlIds());
                Assert.True(server.Core.Tuning.GetAllControls().Single(c => c.Id == 48).ReadOnly);
                XtuTuningControl offset = server.Core.Tuning.GetControl(85);
                Assert.Equal(101, offset.SupportedValues.Count);
                Assert.Equal(-0.25m, offset.SupportedValues.First());
                Assert.True(server.Core.Tuning.GetControl(34).IsFavoredCore);
                // An unknown ID returns null instead of throwing.
                Assert.Null(server.Core.Tuning.GetControl(999));
            }
        }

        [Fact]
        public void AcceptedProposalIsProposedButNotActive()
        {
            using (var server = new TestServer())
            {
                TuningResult result = server.Core.Tuning.ProposeChange(new List<XtuTuningProposal>
                {
                    new XtuTuningProposal { Id = 34, Value = 44 },
                    new XtuTuningProposal { Id = 79, Value = 0 },
                }, Token, out var delta, out bool reboot);

                Assert.True(result.Success);
                // The delta lists only the controls in the proposal, in the order they were
                // proposed.
                Assert.Equal(new uint[] { 34, 79 }, delta.Select(d => d.Id));
                // A reboot is reported because control 79 is in the batch;
                // ForcedRebootRestartsOnlyForAControlThatNeedsIt shows that control 34 alone does
                // not need one.
                Assert.True(reboot);
                Assert.Equal(44m, server.Core.Tuning.GetControl(34).ProposedValue);
                Assert.Equal(40m, server.Core.Tuning.GetControl(34).ActiveValue);
            }
        }

        /// <summary>
        /// Values arrive as double because decimal cannot be an attribute argument. Each row pairs
        /// a valid change of control 35 with one invalid change, and control 35 staying proposed at
        /// 40 shows that the whole batch is rejected.
        /// </summary>
        [Theory]
        [InlineData(999, 1, "Control 999 does not exist")]
        [InlineData(48, 99, "Control 48 is read-only")]
        [InlineData(90, 1, "Control 90 is disabled")]
        [InlineData(34, 81, "Control 34 does not support the value 81")]
        [InlineData(85, 0.0025, "Control 85 does not support the value 0.0025")]
        public void RejectedBatchChangesNothing(int id, double value, string reason)
        {
            using (var server = new TestServer())
            {
                TuningResult result = Propose(server, 35, 41, id, (decimal)value);

                Assert.False((bool)result);
                Assert.Equal(reason, result.FailureReason);
                Assert.Equal(40m, server.Core.Tuning.GetControl(35).ProposedValue);
            }
        }

        [Fact]
        public void ApplyWritesProposedValuesToTheHardware()
        {
            using (var server = new TestServer())
            {
                Apply(server, 34, 44, 85, -0.05m);

                Assert.Equal(new[] { 44m, -0.05m }, Active(server, 34, 85));
                Assert.Equal(44m, IoC.Resolve<IHardwareAccess>().Read(34));
                Assert.Equal(44u, server.Core.Tuning.GetMailBoxActiveValue(34));
                // The mailbox holds -0.05 as the raw value -10 in two's complement, so the
                // expected value is cast unchecked.
                Assert.Equal(unchecked((uint)-10), server.Core.Tuning.GetMailBoxActiveValue(85));
            }
        }

        [Fact]
        public void ForcedRebootRestartsOnlyForAControlThatNeedsIt()
        {
            using (var server = new TestServer())
            {
                Propose(server, 34, 44);
                // A forced reboot is ignored when no applied control needs one.
                server.Core.Tuning.ApplyChanges(true, 0, Token);
                Assert.False(IoC.Resolve<IHardwareAccess>().RestartRequested);

                Propose(server, 79, 0);
                server.Core.Tuning.ApplyChanges(true, 0, Token);
                Assert.True(IoC.Resolve<IHardwareAccess>().RestartRequested);
            }
        }

        [Fact]
        public void AppliedValuesAreCommittedAfterTheDelay()
        {
            using (var server = new TestServer())
            {
                var persistence = IoC.Resolve<IApplicationPersistence>();
                Propose(server, 34, 44);
                // With a 500 ms delay nothing is saved at first. Eventually then polls for up to
                // its default of 5000 ms until "34:44" appears.
                server.Core.Tuning.ApplyChanges(false, 500, Token);

                Assert.Null(persistence.GetValue("UserValues"));
                Assert.True(TestServer.Eventually(() => persistence.GetValue("UserValues") == "34:44"));
            }
        }

        [Fact]
        public void DiscardPutsProposalsBackToActive()
        {
            using (var server = new TestServer())
            {
                Propose(server, 34, 44);
                server.Core.Tuning.DiscardChanges(Token, out var reset);

                Assert.Equal(40m, reset.Single(r => r.Id == 34).Value);
                Assert.Equal(40m, server.Core.Tuning.GetControl(34).ProposedValue);
                // A second discard has nothing left to reset, so the list comes back empty.
                server.Core.Tuning.DiscardChanges(Token, out reset);
                Assert.Empty(reset);
            }
        }

        [Fact]
        public void ApplyBootValuesBringsBackTheBootValues()
        {
            using (var server = new TestServer())
            {
                Apply(server, 34, 44);
                // Leaves 35 proposed but not applied, to show that the boot values also clear
                // pending proposals.
                Propose(server, 35, 41);

                Assert.True(server.Core.Tuning.ApplyBootValues(Token));
                Assert.Equal(new[] { 40m, 40m }, Active(server, 34, 35));
                Assert.Equal(40m, server.Core.Tuning.GetControl(35).ProposedValue);
                // Boot values are committed after the tuning delay.
                Assert.True(TestServer.Eventually(() => IoC.Resolve<IApplicationPersistence>().GetValue("UserValues") == "34:40", XtuHardwareConstants.XtuTuningDelay + 2000));
            }
        }

        [Fact]
        public void RestartAsksTheHardwareToRestart()
        {
            using (var server = new TestServer())
            {
                server.Core.Tuning.Restart();
                Assert.True(IoC.Resolve<IHardwareAccess>().RestartRequested);
            }
        }

        [Fact]
        public void WakeWritesTheIncludedActiveValuesAgain()
        {
            using (var server = new TestServer())
            {
                var hardware = IoC.Resolve<IHardwareAccess>();
                Apply(server, 34, 44, 35, 43);

                // After this call, resume writes back 34 but not 35, as the assertion at 303
                // shows; the include-list call at 305 then makes only 35 be written back.
                server.Core.Tuning.SetSuspendRestoreOptions(true, new List<uint> { 35 });
                // Writing the hardware directly stands in for values lost during sleep.
                hardware.Write(34, 40);
                hardware.Write(35, 40);
                TestServer.PowerModeChanged(PowerModes.Resume);
                Assert.Equal(new[] { 44m, 40m }, new[] { hardware.Read(34), hardware.Read(35) });

                server.Core.Tuning.SetSuspendRestoreIncludeList(true, null, new List<uint> { 35 });
                // Control 35 still holds 40 from the earlier direct write, so the next assertion
                // shows that only 35 was written back.
                hardware.Write(34, 40);
                TestServer.PowerModeChanged(PowerModes.Resume);
                Assert.Equal(new[] { 40m, 43m }, new[] { hardware.Read(34), hardware.Read(35) });
            }
        }

        [Fact]
        public void UserValuesAreRestoredAtStartOnlyWhenAsked()
        {
            using (var server = new TestServer())
            {
                // The flag is set before Apply, so the second server, started with the same
                // settings, finds both the flag and the applied values.
                server.Core.Tuning.SetDoRestoreUserValuesOnBoot(true);
                Apply(server, 34, 44, 85, -0.05m);
            }

            using (var server = new TestServer(keepSettings: true))
            {
                Assert.Equal(new[] { 44m, -0.05m }, Active(server, 34, 85));
                Assert.Equal(44m, IoC.Resolve<IHardwareAccess>().Read(34));
                // Turning the flag off is saved too, so the third server starts at the defaults.
                server.Core.Tuning.SetDoRestoreUserValuesOnBoot(false);
            }

            using (var server = new TestServer(keepSettings: true))
            {
                Assert.Equal(new[] { 40m, 0m }, Active(server, 34, 85));
            }
        }

        [Fact]
        public void SpeedOptimizationIsRestoredAtStartWhenItWasOn()
        {
            using (var server = new TestServer())
            {
                // The manifest must be downloaded first; without it optimization returns -1, as
                // OptimizerValuesComeFromTheDownloadedManifest shows.
                server.Core.Tuning.DownloadLatestManifest();
                Assert.Equal(1, server.Core.Tuning.PerformSpeedOptimization(false, Token));
                server.Core.Tuning.SetDoISOOnBoot(true);
            }

            using (var server = new TestServer(keepSettings: true))
            {
                Assert.Equal(new[] { 45m, 43m }, Active(server, 34, 35));
            }
        }

        [Fact]
        public void ChangesNeedAnAdministrator()
        {
            using (var server = new TestServer())
            {
                IXtuTuning tuning = server.Core.Tuning;
                tuning.DownloadLatestManifest();
                Propose(server, 35, 41);
                // The administrator principal is saved so that the finally block can restore it
                // for the checks below and for later tests.
                IPrincipal administrator = Thread.CurrentPrincipal;
                Thread.CurrentPrincipal = new WindowsPrincipal(new WindowsIdentity("nobody"));
                try
                {
                    Assert.Throws<InvalidOperationException>(() => tuning.ApplyBootValues(Token));
                    Assert.Throws<InvalidOperationException>(() => tuning.PerformSpeedOptimization(false, Token));
                    Assert.Throws<InvalidOperationException>(() => tuning.SetRatiosBeforeCharacterization(30, true, Token));
                    Assert.Throws<InvalidOperationException>(() => tuning.SetDoRestoreUserValuesOnBoot(true));
                    Assert.Throws<InvalidOperationException>(() => tuning.SetDoISOOnBoot(true));
                    Assert.Throws<InvalidOperationException>(() => tuning.TurnOffSpeedOptimization(false, Token));
                }
                finally
                {
                    Thread.CurrentPrincipal = administrator;
                }

                // None of the refused calls changed anything: the earlier proposal stays, the
                // active values keep their defaults and both start-up flags stay off.
                Assert.Equal(41m, tuning.GetControl(35).ProposedValue);
                Assert.Equal(new[] { 40m, 40m }, Active(server, 34, 35));
                Assert.False(tuning.GetDoRestoreUserValuesOnBoot() || tuning.GetDoISOOnBoot());
            }
        }

        [Fact]
        public void MachineFactsComeFromTheHardware()
        {
            using (var server = new TestServer())
            {
                Assert.Equal(6, server.Core.Tuning.GetProcessorFamily());
                Assert.Equal(1.185m, server.Core.Tuning.GetCoreVoltageValue());
                Assert.Equal(0m, server.Core.Tuning.GetTuningControlByID(999));
            }
        }

        [Fact]
        public void RefreshReadsActiveValuesFromTheHardware()
        {
            using (var server = new TestServer())
            {
                // A direct hardware write is not seen until a refresh, after which both the active
                // and the proposed values take the hardware value.
                IoC.Resolve<IHardwareAccess>().Write(34, 50);
                Assert.Equal(40m, server.Core.Tuning.GetTuningControlByID(34));

                server.Core.Tuning.RefreshActiveValuesFromHardwareAccess();
                Assert.Equal(50m, server.Core.Tuning.GetTuningControlByID(34));
                Assert.Equal(50m, server.Core.Tuning.GetControl(34).ProposedValue);
            }
        }

        [Fact]
        public void OptimizerValuesComeFromTheDownloadedManifest()
        {
            using (var server = new TestServer())
            {
                Assert.Null(server.Core.Tuning.GetSpeedOptimizerValues());
                Assert.Equal(-1, server.Core.Tuning.PerformSpeedOptimization(true, Token));

                // The manifest beside the CoreServer assembly is moved away so that the download
                // fails. The finally block puts it back even if the assertion fails, since later
                // tests need it.
                string source = Path.Combine(Path.GetDirectoryName(typeof(CoreServer).Assembly.Location), "manifest.txt");
                File.Move(source, source + ".away");
                try
                {
                    Assert.False(server.Core.Tuning.DownloadLatestManifest());
                }
                finally
                {
                    File.Move(source + ".away", source);
                }

                Assert.True(server.Core.Tuning.DownloadLatestManifest());
                Assert.Equal(45m, server.Core.Tuning.GetSpeedOptimizerValues().Single(v => v.Id == 34).Value);
                Assert.Equal(-0.05m, server.Core.Tuning.GetAiOptimizerBaseValues().Single(v => v.Id == 85).Value);
            }
        }

        [Fact]
        public void SpeedOptimizationChecksAppliesAndTurnsOff()
        {
            using (var server = new TestServer())
            {
                server.Core.Tuning.DownloadLatestManifest();
                Apply(server, 34, 44, 85, -0.05m);

                // With true, the call returns 0 before any optimization and 1 after one, while the
                // values set by the typed optimization stay in place.
                Assert.Equal(0, server.Core.Tuning.PerformSpeedOptimization(true, Token));
                Assert.Equal(1, server.Core.Tuning.PerformTypedSpeedOptimization(false, (int)IsoType.IsoCore, Token));
                Assert.Equal(new[] { 45m, 43m }, Active(server, 34, 35));
                Assert.Equal(1, server.Core.Tuning.PerformSpeedOptimization(true, Token));

                // Turning off with true returns to the values the user applied (44, 40, -0.05),
                // while turning off with false at 447 returns to the defaults (40, 40, 0).
                Assert.Equal(0, server.Core.Tuning.TurnOffSpeedOptimization(true, Token));
                Assert.Equal(new[] { 44m, 40m, -0.05m }, Active(server, 34, 35, 85));

                server.Core.Tuning.PerformSpeedOptimization(false, Token);
                Assert.Equal(0, server.Core.Tuning.TurnOffSpeedOptimization(false, Token));
                Assert.Equal(new[] { 40m, 40m, 0m }, Active(server, 34, 35, 85));
            }
        }

        [Fact]
        public void CharacterizationSetsFavoredOrAllRatiosThenRestores()
        {
            using (var server = new TestServer())
            {
                // A restore with no earlier characterization returns false.
                Assert.False((bool)server.Core.Tuning.RestoreRatiosAfterCharacterization(Token));
                Apply(server, 35, 42);

                // With true only control 34, the favored core, is set to 30, and control 35 keeps
                // its applied 42.
                Assert.True((bool)server.Core.Tuning.SetRatiosBeforeCharacterization(30, true, Token));
                Assert.Equal(new[] { 30m, 42m }, Active(server, 34, 35));
                // With false and forced AC ratios, both controls are set to 32.
                server.Core.Tuning.SetRatiosBeforeCharacterization(32, false, Token, forceAcRatios: true);
                Assert.Equal(new[] { 32m, 32m }, Active(server, 34, 35));

                // The restore returns to the values from before the first characterization call
                // (40 and 42), not to the 30 set in between.
                Assert.True((bool)server.Core.Tuning.RestoreRatiosAfterCharacterization(Token));
                Assert.Equal(new[] { 40m, 42m }, Active(server, 34, 35));
            }
        }
    }
}
