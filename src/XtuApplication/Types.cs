using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Identifies the client process that asks for a change.
    /// </summary>
    [DataContract]
    public class SdkClientToken
    {
        [DataMember]
        public int ProcessId { get; set; }
    }

    public class TuningProposal
    {
        public uint ControlId { get; set; }

        public decimal ProposedValue { get; set; }
    }

    public class TuningProposalResult
    {
        public uint ControlId { get; set; }

        public decimal ProposedValue { get; set; }

        public bool Enabled { get; set; }

        public bool RebootRequired { get; set; }
    }

    /// <summary>
    /// Outcome of a tuning operation: success, or the reason it failed.
    /// </summary>
    [DataContract]
    public class TuningResult
    {
        public static readonly TuningResult Succeeded = new TuningResult(null);

        /// <param name="failureReason">Null for success, else why the operation failed</param>
        public TuningResult(string failureReason)
        {
            this.Success = failureReason == null;
            this.FailureReason = failureReason;
        }

        [DataMember]
        public bool Success { get; private set; }

        [DataMember]
        public string FailureReason { get; private set; }

        public static explicit operator bool(TuningResult result)
        {
            return result != null && result.Success;
        }
    }

    /// <summary>
    /// A tuning control with its active value and the value proposed for it.
    /// </summary>
    public class ProposableTuningControl
    {
        public uint ControlId { get; set; }

        public decimal Active { get; set; }

        public decimal Proposed { get; set; }

        public decimal Default { get; set; }

        public decimal AtBoot { get; set; }

        public IEnumerable<decimal> SupportedValues { get; set; }

        public bool Settable { get; set; }

        public bool Enabled { get; set; }

        public bool RebootRequired { get; set; }

        public bool IsFavoredCore { get; set; }

        /// <summary>
        /// A core ratio control, set by characterization.
        /// </summary>
        public bool IsRatio { get; set; }
    }

    public enum IsoType
    {
        IsoCore,
    }

    public static class XtuHardwareConstants
    {
        /// <summary>
        /// Milliseconds a tuning change is held before it is committed.
        /// </summary>
        public const int XtuTuningDelay = 5000;
    }
}
