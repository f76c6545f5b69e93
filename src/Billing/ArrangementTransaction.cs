using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A payment made under a payment arrangement, one row of Billing.ArrangementTransaction.
    /// </summary>
    public class ArrangementTransaction : Component, IArrangementTransaction
    {
        public ArrangementTransaction() : base("Billing.ArrangementTransaction", "ArrangementTransactionKey") { }

        /// <summary>
        /// Records the amount of the payment that went to a bill under the arrangement (negative:
        /// it reduces what is owed under the arrangement).
        /// </summary>
        public Result AddPaymentArrangementTransaction(int accountKey, int paymentKey, int billKey, int paymentArrangementKey, decimal amount, string employeeId, DateTime transactionDate)
        {
            this["AccountKey"] = accountKey;
            this["PayKey"] = paymentKey;
            this["BillKey"] = billKey;
            this["PaymentArrangementKey"] = paymentArrangementKey;
            this["TranAmt"] = amount;
            this["TranBy"] = employeeId;
            this["TranDate"] = transactionDate;
            return Add();
        }
    }
}
