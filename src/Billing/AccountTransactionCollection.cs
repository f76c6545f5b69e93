using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>
    /// Account transactions of one line item or charge, oldest first.
    /// </summary>
    public class AccountTransactionCollection : ComponentCollection<AccountTransaction>, IAccountTransactionCollection
    {
        /// <summary>
        /// The debts (positive amounts) billed on the line item; the first holds the keys of the
        /// charge the line item bills.
        /// </summary>
        public Result LoadAllLineItemDebts(long lineItemKey)
        {
            return LoadBySql("SELECT * FROM Billing.AcctTran WHERE LineItemKey = @LineItemKey AND TranAmt > 0 ORDER BY TranNo",
                new DBParameterCollection { new DBParameter("@LineItemKey", lineItemKey, DbType.Int64) });
        }

        /// <summary>
        /// The first transaction of the adjustment: the one that made it.
        /// </summary>
        public Result LoadFirstAdjustmentTransaction(int adjustmentKey)
        {
            MaxRecords = 1;
            return LoadBySql("SELECT * FROM Billing.AcctTran WHERE AdjustmentKey = @AdjustmentKey ORDER BY TranNo",
                new DBParameterCollection { new DBParameter("@AdjustmentKey", adjustmentKey, DbType.Int32) });
        }

        /// <summary>
        /// Every transaction of the one-off charge: the charge itself and what paid or applied it.
        /// </summary>
        internal Result LoadOneoffChargeTransactions(int oneoffChargeKey)
        {
            return LoadBySql("SELECT * FROM Billing.AcctTran WHERE OneoffChargeKey = @OneoffChargeKey ORDER BY TranNo",
                new DBParameterCollection { new DBParameter("@OneoffChargeKey", oneoffChargeKey, DbType.Int32) });
        }
    }
}
