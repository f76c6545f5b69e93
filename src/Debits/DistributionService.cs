/*
 * Creates a distribution that applies part of a credit to a debit, capped at the credit amount,
 * then passes it to an optional context callback.
 */
namespace Welririx.Billing.Debits
{
    public static class DistributionService
    {
        public static IDistribution Distribute(ICredit credit, IDebit debit)
        {
            return Distribute(credit, debit, debit.UnpaidAmount);
        }
        public static IDistribution Distribute(ICredit credit, IDebit debit, decimal amount)
        {
            // security measure from pulling in 0 balance debits
            IDistribution distribution = null;
            if (credit.CreditAmount > 0 && debit.UnpaidAmount > 0)
            {
                // A request of 60 against a credit of 40 distributes 40; zero or negative balances
                // yield null, which still reaches the override.
                distribution = new Distribution(credit, debit, amount > credit.CreditAmount ? credit.CreditAmount : amount);
            }


            if (PaymentService.Context != null && PaymentService.Context.OverrideDistribution != null)
                PaymentService.Context.OverrideDistribution(distribution as Distribution);

            return distribution;
        }
    }
}
