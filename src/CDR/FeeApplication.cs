using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CDR
{
    /// <summary>
    /// The application an application fee is charged for, one row of CDR.Application. While it is
    /// active in its status workflow (WorkflowFlag) it waits for its fee (Status AWAITINGFEE) and
    /// moves on once the fee is paid (FEEPAID), by the fee's paid state code (StateCode).
    /// </summary>
    public class FeeApplication : Component, IFeeApplication
    {
        private const string AwaitingFee = "AWAITINGFEE";
        private const string FeePaid = "FEEPAID";

        public FeeApplication() : base("CDR.Application", "ApplicationKey") { }

        public int ApplicationKey { get { return Get<int>("ApplicationKey"); } }

        /// <summary>
        /// Records the paid state of the fee that the next state is chosen by; an application not
        /// active in its status workflow fails with WorkFlowResultCode.WF_Unable_To_Complete_Task.
        /// </summary>
        internal Result SetStateCode(FeeStatus status)
        {
            Result result = Result.Success;
            if (!GetFlag("WorkflowFlag"))
            {
                return result + new Result(this, WorkFlowResultCode.WF_Unable_To_Complete_Task, ResultSeverity.Error,
                    "Unable to complete the task: application " + ApplicationKey + " is not active in its status workflow.");
            }
            this["StateCode"] = ((char)status).ToString();
            result += Update();
            return result;
        }

        /// <summary>
        /// Moves the application on by its fee's paid state (set by SetStateCode, which its callers
        /// run first): to FEEPAID when the fee is paid, else back to AWAITINGFEE. No application
        /// (key 1) has nothing to move.
        /// </summary>
        public Result ProcessNextState()
        {
            Result result = Result.Success;
            if (ApplicationKey > 1)
            {
                this["Status"] = Get<FeeStatus>("StateCode") == FeeStatus.Paid ? FeePaid : AwaitingFee;
                result += Update();
            }
            return result;
        }
    }
}
