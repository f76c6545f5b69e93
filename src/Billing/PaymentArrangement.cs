using System;
using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>
    /// A payment arrangement of an account for a bill type, one row of
    /// Billing.PaymentArrangement, active from its start date to its end date (open when none).
    /// </summary>
    public class PaymentArrangement : Component, IPaymentArrangement
    {
        public PaymentArrangement() : base("Billing.PaymentArrangement", "PaymentArrangementKey") { }

        public int PaymentArrangementKey { get { return Get<int>("PaymentArrangementKey"); } }

        /// <summary>
        /// Loads the arrangement of the account for the bill type that is active on the date, the
        /// latest started when there are several. With none, the key stays 1 (none) and the
        /// result is no data found.
        /// </summary>
        public Result LoadActivePaymentArrangement(int accountKey, int billTypeKey, DateTime asOfDate)
        {
            this["PaymentArrangementKey"] = 1;
            DataTable table;
            Result result = Provider.Select("SELECT * FROM Billing.PaymentArrangement WHERE AccountKey = @AccountKey AND BillTypeKey = @BillTypeKey"
                + " AND StartDate <= @AsOfDate AND (EndDate IS NULL OR EndDate >= @AsOfDate) ORDER BY StartDate DESC",
                new DBParameterCollection
                {
                    new DBParameter("@AccountKey", accountKey, DbType.Int32),
                    new DBParameter("@BillTypeKey", billTypeKey, DbType.Int32),
                    new DBParameter("@AsOfDate", asOfDate, DbType.DateTime)
                }, out table);
            if (result.IsSuccess)
            {
                if (table.Rows.Count > 0)
                    Fill(table.Rows[0]);
                else
                    result += Result.NoDataFound(this, "No active payment arrangement for account " + accountKey + " and bill type " + billTypeKey);
            }
            return result;
        }
    }
}
