/*
 * Declares an approval scheme: its approval style, early and post formula handlers for rejection
 * and final approval, validation of an IBillingApproval, and lookups that hand back levels through
 * out or ref parameters beside a Result.
 */
using Welririx.Core;

namespace Welririx.CT.Business
{
    /// <summary>
    /// An approval scheme: its levels, style and formulas.
    /// </summary>
    public interface IApprovalScheme
    {
        ApprovalStyle ApprovalStyle { get; }
        IEventHandler EarlyRejectionFormula { get; }
        IEventHandler EarlyFinalApprovalFormula { get; }
        IEventHandler PostRejectionFormula { get; }
        IEventHandler PostFinalApprovalFormula { get; }
        Result ValidateApprovalEntity(IBillingApproval approval);
        Result GetInitialApprovalLevel(IBillingApproval approval, out IApprovalLevel initialLevel);
        /// <summary>
        /// The level is passed by ref, so the caller supplies a level that the implementation may
        /// replace.
        /// </summary>
        Result GetUsersHighestApprovalLevel(ref IApprovalLevel level);
    }
}
