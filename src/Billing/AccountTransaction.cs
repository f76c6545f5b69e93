using System;
using System.Data;
using Welririx.Billing.BillingCommon;
using Welririx.CDR;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Welririx.Resources;

namespace Welririx.Billing
{
    /// <summary>
    /// An account transaction, one row of Billing.AcctTran. Debts are positive and payments and
    /// credits negative; the key columns tie the row to its payment, line item and charge (1 =
    /// none). A transaction added without a date, a maker or an added time gets now and the
    /// current user's employee; the rules of the running billing contexts apply before it is written.
    /// </summary>
    public class AccountTransaction : Component, IAccountTransaction
    {
        private Employee _transactionBy;

        public AccountTransaction() : base("Billing.AcctTran", "TranNo") { }

        public long TransactionNumber { get { return Get<long>("TranNo"); } set { this["TranNo"] = value; } }
        public TransactionType TransactionType { get { return Get<TransactionType>("TransactionType"); } set { this["TransactionType"] = (int)value; } }
        public TransactionDesignator TransactionDesignator { get { return Get<TransactionDesignator>("TransactionDesignator"); } set { this["TransactionDesignator"] = (int)value; } }
        public bool IsInternal { get { return GetFlag("InternalFlag"); } set { SetFlag("InternalFlag", value); } }
        public decimal Amount { get { return Get<decimal>("TranAmt"); } set { this["TranAmt"] = value; } }
        public long ReferenceTransactionNumber { get { return Get<long>("RefTranNo"); } set { this["RefTranNo"] = value; } }
        public IAccountTransaction ReferenceTransaction { get { return Ref<IAccountTransaction>("RefTranNo"); } set { SetRef("RefTranNo", value); } }
        public IAccount Account { get { return Ref<IAccount>("AccountKey"); } set { SetRef("AccountKey", value); } }
        public IPayment Payment { get { return Ref<IPayment>("PayKey"); } }
        public ILineItem LineItem { get { return Ref<ILineItem>("LineItemKey"); } }
        public IAdjustment Adjustment { get { return Ref<IAdjustment>("AdjustmentKey"); } }
        public IOneoffCharge OneoffCharge { get { return Ref<IOneoffCharge>("OneoffChargeKey"); } }
        public IFee ApplicationFee { get { return Ref<IFee>("AppFeeKey"); } }
        public DateTime TransactionDateTime { get { return Get<DateTime>("TranDate"); } set { this["TranDate"] = value; } }
        public DateTime AddedDateTime { get { return Get<DateTime>("AddDttm"); } set { this["AddDttm"] = value; } }

        /// <summary>
        /// The employee who made the transaction (TranBy holds the employee ID); a change of its
        /// EmployeeID is saved with the transaction.
        /// </summary>
        public IEmployee TransactionBy
        {
            get { return _transactionBy ?? (_transactionBy = new Employee { EmployeeID = Get<string>("TranBy") }); }
            set { _transactionBy = value == null ? null : new Employee { EmployeeID = value.EmployeeID }; }
        }

        /// <summary>
        /// The deposit transaction (DepTranNo) whose deposit debt this transaction's credit paid.
        /// </summary>
        public IDepositTransactionBase DepositTransaction { get { return Ref<IDepositTransaction>("DepTranNo"); } }

        /// <summary>
        /// What is left to apply, as of the date given, of this over-payment (a negative amount):
        /// the over-payment less what the transactions referring to it (its applies and transfers,
        /// positive) have taken of it, as a positive amount.
        /// </summary>
        public Result CalculateUnappliedOverPaymentAmount(DateTime asOfDate, out double amount)
        {
            double sum = 0;
            Result result = SumAmounts(UserInfo, "Billing.AcctTran", "(TranNo = @TranNo OR RefTranNo = @TranNo) AND TranDate <= @AsOfDate", new DBParameterCollection
            {
                new DBParameter("@TranNo", TransactionNumber, DbType.Int64),
                new DBParameter("@AsOfDate", asOfDate, DbType.DateTime)
            }, ref sum);
            amount = -sum;
            return result;
        }

        public override Result Add()
        {
            var now = ServerApplication.GetDateNow();
            if (_transactionBy != null) this["TranBy"] = _transactionBy.EmployeeID;
            if (this["TranBy"] == null) this["TranBy"] = UserInfo.Employee.EmployeeID;
            if (this["TranDate"] == null) this["TranDate"] = now;
            if (this["AddDttm"] == null) this["AddDttm"] = now;
            BillingProcessContextService.EvaluateAllContexts(context => context.ExecuteRules(this));
            return base.Add();
        }

        /// <summary>
        /// Records the cash rounding written off the last debit a payment paid: the amount (positive,
        /// the rounding the account was let off), the payment and the designator of the debit, in
        /// Billing.PaymentRounding. The write-off itself is the debit's own payment transaction.
        /// </summary>
        public Result CreatePaymentRoundingTransaction(int accountKey, int creditKey, double amount, TransactionDesignator designator)
        {
            var parameters = new DBParameterCollection
            {
                new DBParameter("@AccountKey", accountKey, DbType.Int32),
                new DBParameter("@PayKey", creditKey, DbType.Int32),
                new DBParameter("@RoundingAmt", Convert.ToDecimal(amount), DbType.Decimal),
                new DBParameter("@TransactionDesignator", (int)designator, DbType.Int32),
                new DBParameter("@TranBy", UserInfo.Employee.EmployeeID, DbType.String),
                new DBParameter("@TranDate", ServerApplication.GetDateNow(), DbType.DateTime)
            };
            int rows;
            return Provider.Execute("INSERT INTO Billing.PaymentRounding (AccountKey, PayKey, RoundingAmt, TransactionDesignator, TranBy, TranDate)"
                + " VALUES (@AccountKey, @PayKey, @RoundingAmt, @TransactionDesignator, @TranBy, @TranDate)", parameters, out rows);
        }

        /// <summary>
        /// The sum of the amounts of the transactions of the table (Billing.AcctTran or
        /// Billing.DepTran) that the condition selects: what is still owed on the charge or line
        /// item they belong to.
        /// </summary>
        internal static Result SumAmounts(IAccessUser user, string table, string condition, DBParameterCollection parameters, ref double amount)
        {
            object sum;
            Result result = user.UsersDefaultProvider.ExecuteScalar("SELECT COALESCE(SUM(TranAmt), 0) FROM " + table + " WHERE " + condition, parameters, out sum);
            if (result.IsSuccess)
            {
                amount = Convert.ToDouble(sum);
            }
            return result;
        }

        /// <summary>
        /// The key of the line item a charge was billed on: the first line item that its
        /// transactions in the table (Billing.AcctTran or Billing.DepTran) carry; 1 while it is
        /// not billed.
        /// </summary>
        internal static Result GetBilledLineItemKey(IAccessUser user, string table, string chargeKeyColumn, int chargeKey, out long lineItemKey)
        {
            object key;
            Result result = user.UsersDefaultProvider.ExecuteScalar("SELECT COALESCE(MIN(LineItemKey), 1) FROM " + table + " WHERE " + chargeKeyColumn + " = @ChargeKey AND LineItemKey > 1",
                new DBParameterCollection { new DBParameter("@ChargeKey", chargeKey, DbType.Int32) }, out key);
            lineItemKey = result.IsSuccess ? Convert.ToInt64(key) : 1;
            return result;
        }

        /// <summary>
        /// The line item a charge was billed on (GetBilledLineItemKey), loaded; a charge not billed
        /// yet gives a line item with key 1.
        /// </summary>
        internal static Result GetBilledLineItem(IAccessUser user, string table, string chargeKeyColumn, int chargeKey, out ILineItem lineItem)
        {
            long lineItemKey;
            Result result = GetBilledLineItemKey(user, table, chargeKeyColumn, chargeKey, out lineItemKey);
            lineItem = ServerApplication.NewComponent<ILineItem>(user);
            lineItem.LineItemKey = lineItemKey;
            if (result.IsSuccess && lineItemKey > 1)
            {
                result += lineItem.LoadByKey();
            }
            return result;
        }
    }
}
