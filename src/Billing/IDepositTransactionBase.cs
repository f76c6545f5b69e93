namespace Welririx.Billing
{
    public interface IDepositTransactionBase
    {
        long DepositTransactionNumber { get; set; }
    }
}
