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
        /// The employee who made the adjustment (AdjustedBy holds the employee ID); a change of its
        /// EmployeeID is saved when the adjustment is added with Add(validate, ...).
        /// </summary>
        public IEmployee AdjustedBy { get { return _adjustedBy ?? (_adjustedBy = new Employee { EmployeeID = Get<string>("AdjustedBy") }); } }
        private Employee _adjustedBy;

        public bool IsPropertyBased { get { return GetFlag("PropertyBasedFlag"); } set { SetFlag("PropertyBasedFlag", value); } }

        /// <summary>
        /// The comment of the adjustment (CommentsKey); a text set on a new adjustment is saved
        /// when the adjustment is added with Add(validate, ...).
        /// </summary>
        public IComments Comments { get { return Ref<IComments>("CommentsKey"); } }

        /// <summary>
        /// Adds the adjustment, made from the transaction given (RefTranNo), with its comment, in
        /// one database transaction. When validate is set, an adjustment without an account or
        /// amount is refused. An adjustment added without a maker gets the current user's employee.
        /// </summary>
        public Result Add(bool validate, long referenceTransactionNumber)
        {
            const string methodName = "AddAdjustment";
            Result result = Result.Success;
            if (validate && (Account.AccountKey <= 1 || Amount == 0))
            {
                return result + new Result(this, 2519001L, ResultSeverity.Error, "An adjustment needs an account and an amount.");
            }
            this["RefTranNo"] = referenceTransactionNumber;
            this["AdjustedBy"] = AdjustedBy.EmployeeID ?? UserInfo.Employee.EmployeeID;

            result += BeginTransaction(methodName);
            if (!result.IsSuccess) return result;
            var comments = (Comments)Comments;
            if (!string.IsNullOrEmpty(comments.Text) && Converter.ConvertToInt64(comments.PrimaryKey) <= 1)
            {
                // A new comment: the database gives its key.
                comments[comments.KeyColumn] = null;
                result += comments.Add();
            }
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
            Result result = AccountTransaction.SumAmounts(UserInfo, "AdjustmentKey = @AdjustmentKey AND TranDate <= @AsOfDate", new DBParameterCollection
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
            return AccountTransaction.SumAmounts(UserInfo, "AdjustmentKey = @AdjustmentKey",
                new DBParameterCollection { new DBParameter("@AdjustmentKey", AdjustmentKey, DbType.Int32) }, ref amount);
        }

        public Result GetBilledLineItem(out ILineItem lineItem)
        {
            return AccountTransaction.GetBilledLineItem(UserInfo, "AdjustmentKey", AdjustmentKey, out lineItem);
        }
    }
}
