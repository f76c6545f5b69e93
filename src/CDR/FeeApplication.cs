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
        public const string AwaitingFee = "AWAITINGFEE";
        public const string FeePaid = "FEEPAID";

        public FeeApplication() : base("CDR.Application", "ApplicationKey") { }

        public int ApplicationKey { get { return Get<int>("ApplicationKey"); } set { this["ApplicationKey"] = value; } }

        /// <summary>
        /// Records the paid state of the fee that the next state is chosen by.
        /// </summary>
        internal Result SetStateCode(FeeStatus status)
        {
            Result result = CheckInWorkflow();
            if (result.IsSuccess)
            {
                this["StateCode"] = ((char)status).ToString();
                result += Update();
            }
            return result;
        }

        /// <summary>
        /// Moves the application on by its fee's paid state: to FEEPAID when the fee is paid, else
        /// back to AWAITINGFEE. No application (key 1) has nothing to move.
        /// </summary>
        public Result ProcessNextState()
        {
            if (ApplicationKey <= 1) return Result.Success;
            Result result = CheckInWorkflow();
            if (result.IsSuccess)
            {
                this["Status"] = Get<FeeStatus>("StateCode") == FeeStatus.Paid ? FeePaid : AwaitingFee;
                result += Update();
            }
            return result;
        }

        private Result CheckInWorkflow()
        {
            return GetFlag("WorkflowFlag") ? Result.Success
                : new Result(this, WorkFlowResultCode.WF_Unable_To_Complete_Task, ResultSeverity.Error,
                    "Unable to complete the task: application " + ApplicationKey + " is not active in its status workflow.");
        }
    }
}
