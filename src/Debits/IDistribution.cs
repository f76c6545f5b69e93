namespace Welririx.Billing.Debits
{
    /// <summary>
    /// The amount of a credit given to a debit.
    /// </summary>
    public interface IDistribution
    {
        ICredit Credit { get; }
        IDebit Debit { get; }
        decimal Amount { get; }
    }
}
