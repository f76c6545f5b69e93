using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CT.Business
{
    /// <summary>
    /// A decision on a billing approval. Each SaveApproval writes the approval's new status and
    /// target level and records the decision as a new detail row.
    /// </summary>
    public class BillingApprovalDetail : Component, IBillingApprovalDetail
    {
        public BillingApprovalDetail() : base("CT.BillingApprovalDetail", "BillingApprovalDetailKey") { }

        public IBillingApproval BillingApproval
        {
            get { return Ref<IBillingApproval>("BillingApprovalKey"); }
            set { SetRef("BillingApprovalKey", (IComponent)value); }
        }

        public IBillingApproval GetBillingApprovalInstance()
        {
            return BillingApproval;
        }

        /// <summary>
        /// Updates the approval as it stands and records that the current user saved the status
        /// given at previousLevelKey, in one transaction.
        /// </summary>
        public Result SaveApproval(ApprovalStatus status, int previousLevelKey)
        {
            Result result = Result.Success;
            string transactionContext = "BillingApprovalDetailSave";

            result += BeginTransaction(transactionContext);
            if (result.IsSuccess)
            {
                result += ((IComponent)BillingApproval).Update();

                this["BillingApprovalDetailKey"] = null;
                this["ApprovalStatus"] = ((char)status).ToString();
                this["ApprovalLevelKey"] = previousLevelKey;
                this["EmployeeID"] = UserInfo.Employee.EmployeeID;
                this["DecisionDateTime"] = ServerApplication.GetDateNow();
                if (result.IsSuccess)
                {
                    result += Add();
                }

                result += result.IsSuccess ? CommitTransaction(transactionContext) : RollBackTransaction(transactionContext);
            }
            return result;
        }
    }
}
