/*
 * Declares the billing entity an approval acts on: its line item type, settable status, amount,
 * target level and submitter, and calls that record it as submitted, approved or rejected.
 */
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CT.Business
{
    /// <summary>
    /// A billing entity awaiting approval.
    /// </summary>
    public interface IBillingApproval
    {
        IApprovalLineItemType LineItemType { get; }
        ApprovalStatus ApprovalStatus { get; set; }
        decimal ApprovalAmt { get; }
        IApprovalLevel TargetLevel { get; }
        string SubmittedBy { get; }
        Result AddSubmittedEntity();
        Result AddApprovedEntity();
        Result AddRejectedEntity();
        object GetFormulaParameters();
    }
}
