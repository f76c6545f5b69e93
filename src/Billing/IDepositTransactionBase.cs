namespace Welririx.Billing
{
    /// <summary>
    /// The number of a deposit transaction.
    /// </summary>
    public interface IDepositTransactionBase
    {
        long DepositTransactionNumber { get; set; }
    }
}
