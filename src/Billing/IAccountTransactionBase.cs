namespace Welririx.Billing
{
    /// <summary>
    /// The deposit transaction an account transaction applies to.
    /// </summary>
    public interface IAccountTransactionBase
    {
        IDepositTransactionBase DepositTransaction { get; }
    }
}
