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
    /// A one-off charge to an account, one row of Billing.OneoffCharge. What is still owed on it
    /// is the sum of the account transactions that carry its key.
    /// </summary>
    public class OneoffCharge : Component, IOneoffCharge, IPaidStatusFlagManager
    {
        public OneoffCharge() : base("Billing.OneoffCharge", "OneoffChargeKey") { }

        public int OneoffChargeKey { get { return Get<int>("OneoffChargeKey"); } set { this["OneoffChargeKey"] = value; } }
        public IAccount Account { get { return Ref<IAccount>("AccountKey"); } set { SetRef("AccountKey", value); } }
        public decimal Amount { get { return Get<decimal>("Amount"); } set { this["Amount"] = value; } }
        public DateTime ChargedDateTime { get { return Get<DateTime>("ChargedDttm"); } set { this["ChargedDttm"] = value; } }
        public bool IsFullyPaid { get { return GetFlag("FullyPaidStat"); } set { SetFlag("FullyPaidStat", value); } }
        public ILineItemSetup LineItemSetup { get { return Ref<ILineItemSetup>("LineItemSetupKey"); } }

        /// <summary>
        /// The employee who made the charge (ChargedBy holds the employee ID).
        /// </summary>
        public IEmployee ChargedBy
        {
            get { return new Employee { EmployeeID = Get<string>("ChargedBy") }; }
            set { this["ChargedBy"] = value == null ? null : value.EmployeeID; }
        }

        /// <summary>
        /// The transactions of the charge as they are in the database now, oldest first.
        /// </summary>
        public IAccountTransactionCollection AccountTransactions
        {
            get
            {
                var transactions = (AccountTransactionCollection)ServerApplication.NewComponent<IAccountTransactionCollection>(UserInfo);
                transactions.LoadOneoffChargeTransactions(OneoffChargeKey).Assert();
                return transactions;
            }
        }

        /// <summary>
        /// Saves the paid status of the charge and of the line item it was billed on.
        /// </summary>
        public Result SetPaidStatusFlag(bool isPaid)
        {
            return HelperMethods.SetPaidStatusFlag(this, isPaid);
        }

        public Result GetOneoffChargePayOffAmount(ref double amount)
        {
            return AccountTransaction.SumAmounts(UserInfo, "Billing.AcctTran", "OneoffChargeKey = @OneoffChargeKey",
                new DBParameterCollection { new DBParameter("@OneoffChargeKey", OneoffChargeKey, DbType.Int32) }, ref amount);
        }

        public Result GetBilledLineItem(out ILineItem lineItem)
        {
            return AccountTransaction.GetBilledLineItem(UserInfo, "Billing.AcctTran", "OneoffChargeKey", OneoffChargeKey, out lineItem);
        }
    }
}
