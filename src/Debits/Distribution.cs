/*
 * Records an amount distributed between one credit and one debit. Credit and Debit are set only by
 * the constructor or derived classes, while Amount can be changed afterwards.
 */
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.Debits
{
    public class Distribution : IDistribution
    {
        #region Public Members

        public ICredit Credit { get; protected set; }

        public IDebit Debit { get; protected set; }

        public decimal Amount { get; set; }

        #endregion

        public Distribution(ICredit credit, IDebit debit, decimal amount)
        {
            Credit = credit;
            Debit = debit;
            Amount = amount;
        }
    }
}
