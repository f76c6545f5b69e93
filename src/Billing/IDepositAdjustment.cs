namespace Welririx.Billing
{
    public interface IDepositAdjustment
    {
        int DepositAdjustmentKey { get; set; }
    }
}
