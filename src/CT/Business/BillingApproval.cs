using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CT.Business
{
    /// <summary>
    /// An item awaiting approval: its amount, the line item type whose approval group reviews it,
    /// its status and the level that must act next (key 1 once the decision is final).
    /// </summary>
    public class BillingApproval : Component, IBillingApproval
    {
        public BillingApproval() : base("CT.BillingApproval", "BillingApprovalKey") { }

        public int BillingApprovalKey { get { return Get<int>("BillingApprovalKey"); } set { this["BillingApprovalKey"] = value; } }

        public int LineItemTypeKey { get { return Get<int>("ApprovalLineItemTypeKey"); } set { this["ApprovalLineItemTypeKey"] = value; } }

        public IApprovalLineItemType LineItemType { get { return Ref<IApprovalLineItemType>("ApprovalLineItemTypeKey"); } }

        public ApprovalStatus ApprovalStatus
        {
            get { return Get<ApprovalStatus>("ApprovalStatus"); }
            set { this["ApprovalStatus"] = ((char)value).ToString(); }
        }

        public decimal ApprovalAmt { get { return Get<decimal>("ApprovalAmt"); } set { this["ApprovalAmt"] = value; } }

        public IApprovalLevel TargetLevel { get { return Ref<IApprovalLevel>("TargetLevelKey"); } }

        /// <summary>The employee who submitted the item; until it is saved, the current user, who is submitting it.</summary>
        public string SubmittedBy { get { return Get<string>("SubmittedBy") ?? UserInfo.Employee.EmployeeID; } }

        /// <summary>Saves a new submission that waits at its target level.</summary>
        public Result AddSubmittedEntity()
        {
            return AddEntity(ApprovalStatus.Submitted);
        }

        /// <summary>Saves a new item approved on submission; no level is left to act.</summary>
        public Result AddApprovedEntity()
        {
            return AddEntity(ApprovalStatus.Approved);
        }

        /// <summary>Saves a new item rejected on submission; no level is left to act.</summary>
        public Result AddRejectedEntity()
        {
            return AddEntity(ApprovalStatus.Rejected);
        }

        /// <summary>A formula is given the approval itself, to read its amount, type and status.</summary>
        public object GetFormulaParameters()
        {
            return this;
        }

        /// <summary>Saves the item with the status given; a decided item has no level left to act (key 1).</summary>
        private Result AddEntity(ApprovalStatus status)
        {
            ApprovalStatus = status;
            if (status != ApprovalStatus.Submitted)
            {
                this["TargetLevelKey"] = 1;
            }
            this["SubmittedBy"] = SubmittedBy;
            this["SubmissionDateTime"] = ServerApplication.GetDateNow();
            return Add();
        }
    }
}
