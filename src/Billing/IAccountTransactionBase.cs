namespace Welririx.Billing
{
    public interface IAccountTransactionBase
    {
        IDepositTransactionBase DepositTransaction { get; }
    }
}
