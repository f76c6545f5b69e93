using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>
    /// Deposit transactions of one line item, oldest first.
    /// </summary>
    public class DepositTransactionCollection : ComponentCollection<DepositTransaction>, IDepositTransactionCollection
    {
        /// <summary>
        /// The deposit debts (positive amounts) billed on the line item; the first holds the keys
        /// of the deposit charge, deposit adjustment or fee the line item bills.
        /// </summary>
        public Result LoadAllLineItemDebts(long lineItemKey)
        {
            return LoadBySql("SELECT * FROM Billing.DepTran WHERE LineItemKey = @LineItemKey AND TranAmt > 0 ORDER BY DepTranNo",
                new DBParameterCollection { new DBParameter("@LineItemKey", lineItemKey, DbType.Int64) });
        }
    }
}
