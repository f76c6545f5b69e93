using Welririx.Billing.BillingCommon;
using Welririx.CDR;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A deposit transaction, one row of Billing.DepTran. Deposit debts are positive and their
    /// payments and credits negative; the key columns tie the row to its payment, line item and
    /// the deposit charge, deposit adjustment or initial deposit fee it is for (1 = none). A
    /// transaction added without a date gets now; the rules of the running billing contexts apply
    /// before it is written.
    /// </summary>
    public class DepositTransaction : Component, IDepositTransaction
    {
        public DepositTransaction() : base("Billing.DepTran", "DepTranNo") { }

        public long TransactionNumber { get { return Get<long>("DepTranNo"); } set { this["DepTranNo"] = value; } }
        public long DepositTransactionNumber { get { return TransactionNumber; } set { TransactionNumber = value; } }
        public TransactionType TransactionType { get { return Get<TransactionType>("TransactionType"); } set { this["TransactionType"] = (int)value; } }
        public TransactionDesignator TransactionDesignator { get { return Get<TransactionDesignator>("TransactionDesignator"); } set { this["TransactionDesignator"] = (int)value; } }
        public bool IsInternal { get { return GetFlag("InternalFlag"); } set { SetFlag("InternalFlag", value); } }
        public decimal Amount { get { return Get<decimal>("TranAmt"); } set { this["TranAmt"] = value; } }
        public long ReferenceTransactionNumber { get { return Get<long>("RefTranNo"); } set { this["RefTranNo"] = value; } }
        public IAccount Account { get { return Ref<IAccount>("AccountKey"); } set { SetRef("AccountKey", value); } }
        public IPayment Payment { get { return Ref<IPayment>("PayKey"); } }
        public ILineItem LineItem { get { return Ref<ILineItem>("LineItemKey"); } }
        public IFee ApplicationFee { get { return Ref<IFee>("AppFeeKey"); } }
        public IDepositAdjustment DepositAdjustment { get { return Ref<IDepositAdjustment>("DepositAdjustmentKey"); } }
        public IDepositCharge DepositCharge { get { return Ref<IDepositCharge>("DepositChargeKey"); } }

        public override Result Add()
        {
            if (this["TranDttm"] == null) this["TranDttm"] = ServerApplication.GetDateNow();
            BillingProcessContextService.EvaluateAllContexts(context => context.ExecuteRules(this));
            return base.Add();
        }
    }
}
