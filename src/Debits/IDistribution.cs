namespace Welririx.Billing.Debits
{
    public interface IDistribution
    {
        ICredit Credit { get; }
        IDebit Debit { get; }
        decimal Amount { get; }
    }
}
