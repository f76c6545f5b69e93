using System;
using System.Data;
using Welririx.Billing;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.CDR
{
    /// <summary>
    /// An application fee, one row of CDR.ApFee, charged for an application (ApplicationKey). An
    /// application fee is paid through the account transactions that point at it (AppFeeKey), an
    /// initial deposit through the deposit transactions that do; what is still owed is their sum.
    /// </summary>
    public class Fee : Component, IFee
    {
        public Fee() : base("CDR.ApFee", "ApFeeKey") { }

        public int ApplicationFeeKey { get { return Get<int>("ApFeeKey"); } set { this["ApFeeKey"] = value; } }
        public decimal TotalAmount { get { return Get<decimal>("TotalAmt"); } }
        public IFeeApplication Application { get { return Ref<IFeeApplication>("ApplicationKey"); } }

        /// <summary>
        /// The line item the fee was billed on: the first line item of its account transactions or,
        /// with none, of its deposit transactions; 1 while it is not billed.
        /// </summary>
        public long LineItemKey
        {
            get
            {
                long lineItemKey;
                AccountTransaction.GetBilledLineItemKey(UserInfo, "Billing.AcctTran", "AppFeeKey", ApplicationFeeKey, out lineItemKey).Assert();
                if (lineItemKey <= 1)
                {
                    AccountTransaction.GetBilledLineItemKey(UserInfo, "Billing.DepTran", "AppFeeKey", ApplicationFeeKey, out lineItemKey).Assert();
                }
                return lineItemKey;
            }
        }

        /// <summary>
        /// Saves the paid state of the fee for its total amount (an amount other than the total is
        /// refused), then sets the state code its application's status workflow moves on by; that
        /// fails with WorkFlowResultCode.WF_Unable_To_Complete_Task, the state saved, when the
        /// application is not active in its workflow.
        /// </summary>
        public Result SetPaidStatusFlag(FeeStatus status, double amount)
        {
            Result result = Result.Success;
            if (Math.Round(Convert.ToDecimal(amount), 2) != Math.Round(TotalAmount, 2))
            {
                return result + new Result(this, 2519002L, ResultSeverity.Error, "The amount " + amount + " is not the total amount of application fee " + ApplicationFeeKey + ".");
            }
            this["Stat"] = ((char)status).ToString();
            result += Update();
            var application = (FeeApplication)Application;
            if (result.IsSuccess && application.ApplicationKey > 1)
            {
                result += application.SetStateCode(status);
            }
            return result;
        }

        /// <summary>
        /// What is still owed on the application fee: the sum of its account transactions.
        /// </summary>
        public Result GetCDRApplicationFeePayOffAmount(ref double amount)
        {
            return AccountTransaction.SumAmounts(UserInfo, "Billing.AcctTran", "AppFeeKey = @AppFeeKey", KeyParameter(), ref amount);
        }

        /// <summary>
        /// What is still owed on the initial deposit: the sum of its deposit transactions.
        /// </summary>
        public Result GetCDRInitialDepositPayOffAmount(ref double amount)
        {
            return AccountTransaction.SumAmounts(UserInfo, "Billing.DepTran", "AppFeeKey = @AppFeeKey", KeyParameter(), ref amount);
        }

        private DBParameterCollection KeyParameter()
        {
            return new DBParameterCollection { new DBParameter("@AppFeeKey", ApplicationFeeKey, DbType.Int32) };
        }
    }
}
