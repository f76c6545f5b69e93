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
        /// The employee who made the adjustment (AdjustedBy holds the employee ID).
        /// </summary>
        public IEmployee AdjustedBy { get { return new Employee { EmployeeID = Get<string>("AdjustedBy") }; } }

        /// <summary>
        /// Property-based adjustments, comments, validated adds and credit adjustments are the
        /// other credits issue's; not yet written.
        /// </summary>
        public bool IsPropertyBased { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public IComments Comments { get { throw new NotImplementedException(); } }
        public Result Add(bool validate, long referenceTransactionNumber) { throw new NotImplementedException(); }
        public Result CalculateUnappliedCreditAdjustmentAmount(DateTime asOfDate, out double amount) { throw new NotImplementedException(); }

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
