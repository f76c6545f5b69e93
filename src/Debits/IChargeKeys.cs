namespace Welririx.Billing.Debits
{
    /// <summary>
    /// The keys of the charges behind a debit.
    /// </summary>
    public interface IChargeKeys
    {
        int FeeKey { get; set; }
        int AdjustmentKey { get; set; }
        int OneoffChargeKey { get; set; }
        int DepositAdjustmentKey { get; set; }
        int DepositChargeKey { get; set; }
    }
}
