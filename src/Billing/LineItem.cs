using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>
    /// A line item of a bill, one row of Billing.LineItem. What is still owed on it is the sum of
    /// its account transactions; late fees and finance charges are its penalty part.
    /// </summary>
    public class LineItem : Component, ILineItem
    {
        public LineItem() : base("Billing.LineItem", "LineItemKey") { }

        public long LineItemKey { get { return Get<long>("LineItemKey"); } set { this["LineItemKey"] = value; } }
        public ILineItemSetup LineItemSetup { get { return Ref<ILineItemSetup>("LineItemSetupKey"); } }
        public bool IsPaid { get { return GetFlag("PaidStat"); } }

        public Result SetPaidStatusFlag(bool isPaid)
        {
            SetFlag("PaidStat", isPaid);
            return Update();
        }

        /// <summary>
        /// Sets the paid status of the line item and, in the same database transaction, of the
        /// one-off charges and adjustments its debts bill.
        /// </summary>
        public Result SetPaidStatusFlagAndValidateDebts(bool isPaid)
        {
            const string methodName = "SetPaidStatusFlagAndValidateDebts";
            Result result = Result.Success;
            result += BeginTransaction(methodName);
            if (!result.IsSuccess) return result;

            result += SetPaidStatusFlag(isPaid);

            var debts = ServerApplication.NewComponent<IAccountTransactionCollection>(UserInfo);
            if (result.IsSuccess)
            {
                result += debts.LoadAllLineItemDebts(LineItemKey);
            }
            if (result.IsSuccess)
            {
                foreach (IAccountTransaction debt in debts)
                {
                    if (result.IsSuccess && Converter.CastToInt(debt.OneoffCharge.PrimaryKey) > 1)
                        result += SetChargePaidStatus(debt.OneoffCharge, isPaid);
                    if (result.IsSuccess && Converter.CastToInt(debt.Adjustment.PrimaryKey) > 1)
                        result += SetChargePaidStatus(debt.Adjustment, isPaid);
                }
            }

            result += result.IsSuccess ? CommitTransaction(methodName) : RollBackTransaction(methodName);
            return result;
        }

        private static Result SetChargePaidStatus(IComponent charge, bool isPaid)
        {
            var paidStatus = (IPaidStatusFlagManager)charge;
            if (paidStatus.IsFullyPaid == isPaid) return Result.Success;
            paidStatus.IsFullyPaid = isPaid;
            return charge.Update();
        }

        /// <summary>
        /// What is still owed on the late fees and finance charges of the line item.
        /// </summary>
        public Result GetPenaltyPayOffAmount(ref double amount)
        {
            return AccountTransaction.SumAmounts(UserInfo, "Billing.AcctTran", "LineItemKey = @LineItemKey AND TransactionDesignator IN (@LateFee, @FinanceCharge)", PayOffParameters(), ref amount);
        }

        /// <summary>
        /// What is still owed on the line item apart from its late fees and finance charges.
        /// </summary>
        public Result GetNonPenaltyPayOffAmount(ref double amount)
        {
            return AccountTransaction.SumAmounts(UserInfo, "Billing.AcctTran", "LineItemKey = @LineItemKey AND COALESCE(TransactionDesignator, 0) NOT IN (@LateFee, @FinanceCharge)", PayOffParameters(), ref amount);
        }

        private DBParameterCollection PayOffParameters()
        {
            return new DBParameterCollection
            {
                new DBParameter("@LineItemKey", LineItemKey, DbType.Int64),
                new DBParameter("@LateFee", (int)TransactionDesignator.LateFee, DbType.Int32),
                new DBParameter("@FinanceCharge", (int)TransactionDesignator.FinanceCharge, DbType.Int32)
            };
        }
    }
}
