using System;
using System.Data;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Resources;

namespace Welririx.Billing
{
    /// <summary>
    /// An adjustment of an account, one row of Billing.Adjustment. What is still owed on a debit
    /// adjustment is the sum of the account transactions that carry its key.
    /// </summary>
    public class Adjustment : Component, IAdjustment, IPaidStatusFlagManager
    {
        public Adjustment() : base("Billing.Adjustment", "AdjustmentKey") { }

        public int AdjustmentKey { get { return Get<int>("AdjustmentKey"); } set { this["AdjustmentKey"] = value; } }
        public IAccount Account { get { return Ref<IAccount>("AccountKey"); } }
        public DateTime AdjustmentDateTime { get { return Get<DateTime>("AdjustmentDateTime"); } set { this["AdjustmentDateTime"] = value; } }
        public ILineItemSetup AdjustmentTypeSetup { get { return Ref<ILineItemSetup>("AdjTypeSuKey"); } }
        public TransactionDesignator TransactionDesignator { get { return Get<TransactionDesignator>("TransactionDesignator"); } set { this["TransactionDesignator"] = (int)value; } }
        public IBillType BillType { get { return Ref<IBillType>("BillTypeKey"); } }
        public decimal Amount { get { return Get<decimal>("Amount"); } set { this["Amount"] = value; } }
        public ApprovalStatus Status { get { return Get<ApprovalStatus>("Status"); } set { this["Status"] = ((char)value).ToString(); } }
        public bool IsFullyPaid { get { return GetFlag("FullyPaidStat"); } set { SetFlag("FullyPaidStat", value); } }

        /// <summary>
        /// The employee who made the adjustment (AdjustedBy holds the employee ID); the EmployeeID
        /// set on it is saved when the adjustment is added with Add(validate, ...).
        /// </summary>
        public IEmployee AdjustedBy { get { return _adjustedBy ?? (_adjustedBy = new Employee { EmployeeID = Get<string>("AdjustedBy") }); } }
        private Employee _adjustedBy;

        public bool IsPropertyBased { get { return GetFlag("PropertyBasedFlag"); } set { SetFlag("PropertyBasedFlag", value); } }

        /// <summary>
        /// The comment of the adjustment (CommentsKey); the text set on a new adjustment is saved
        /// as a new comment when the adjustment is added with Add(validate, ...).
        /// </summary>
        public IComments Comments { get { return Ref<IComments>("CommentsKey"); } }

        /// <summary>
        /// Adds the new adjustment, made from the transaction given (RefTranNo), with its comment,
        /// in one database transaction. Its only caller, a transfer, passes validate false: the
        /// adjustment is added as it is set.
        /// </summary>
        public Result Add(bool validate, long referenceTransactionNumber)
        {
            const string methodName = "AddAdjustment";
            Result result = Result.Success;
            this["RefTranNo"] = referenceTransactionNumber;
            this["AdjustedBy"] = AdjustedBy.EmployeeID;

            result += BeginTransaction(methodName);
            if (!result.IsSuccess) return result;
            result += ((Comments)Comments).Add();
            if (result.IsSuccess)
            {
                result += Add();
            }
            result += result.IsSuccess ? CommitTransaction(methodName) : RollBackTransaction(methodName);
            return result;
        }

        /// <summary>
        /// What is left to apply, as of the date given, of this credit adjustment: the negated sum
        /// of the account transactions that carry its key (the credit, negative, and what applied
        /// it, positive).
        /// </summary>
        public Result CalculateUnappliedCreditAdjustmentAmount(DateTime asOfDate, out double amount)
        {
            double sum = 0;
            Result result = AccountTransaction.SumAmounts(UserInfo, "Billing.AcctTran", "AdjustmentKey = @AdjustmentKey AND TranDate <= @AsOfDate", new DBParameterCollection
            {
                new DBParameter("@AdjustmentKey", AdjustmentKey, DbType.Int32),
                new DBParameter("@AsOfDate", asOfDate, DbType.DateTime)
            }, ref sum);
            amount = -sum;
            return result;
        }

        /// <summary>
        /// Saves the paid status of the adjustment and of the line item it was billed on.
        /// </summary>
        public Result SetPaidStatusFlag(bool isPaid)
        {
            return HelperMethods.SetPaidStatusFlag(this, isPaid);
        }

        public Result GetDebitAdjustmentPayOffAmount(ref double amount)
        {
            return AccountTransaction.SumAmounts(UserInfo, "Billing.AcctTran", "AdjustmentKey = @AdjustmentKey",
                new DBParameterCollection { new DBParameter("@AdjustmentKey", AdjustmentKey, DbType.Int32) }, ref amount);
        }

        public Result GetBilledLineItem(out ILineItem lineItem)
        {
            return AccountTransaction.GetBilledLineItem(UserInfo, "Billing.AcctTran", "AdjustmentKey", AdjustmentKey, out lineItem);
        }
    }
}
