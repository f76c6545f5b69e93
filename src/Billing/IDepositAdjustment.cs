namespace Welririx.Billing
{
    /// <summary>
    /// An adjustment of a deposit.
    /// </summary>
    public interface IDepositAdjustment
    {
        int DepositAdjustmentKey { get; set; }
    }
}
