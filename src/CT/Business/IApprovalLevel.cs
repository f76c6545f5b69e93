/*
 * Declares one level of an approval scheme: its name, co-sign flag, amount ceiling and owning
 * scheme, plus checks over an IBillingApproval for approving or pre-approving, and lookups of the
 * next level and of the rejection level.
 */
using Welririx.Core;

namespace Welririx.CT.Business
{
    /// <summary>
    /// A level of an approval scheme.
    /// </summary>
    public interface IApprovalLevel
    {
        int ApprovalLevelKey { get; set; }
        string ApprovalLevelName { get; }
        bool IsCoSignRequired { get; }
        decimal ApproveUptoAmount { get; }
        IApprovalScheme ApprovalScheme { get; }
        bool CanApprove(IBillingApproval approval);
        bool CanApprove(IBillingApproval approval, bool asReviewer);
        bool CanPreApprove(IBillingApproval approval);
        bool CanPreApprove(IBillingApproval approval, bool asReviewer);
        Result GetNextLevel(out IApprovalLevel nextLevel, IBillingApproval approval, bool isSubmitting);
        Result GetRejectionLevel(IBillingApprovalDetail detail, out IApprovalLevel rejectionLevel);
    }
}
