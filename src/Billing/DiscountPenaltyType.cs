namespace Welririx.Billing
{
    /// <summary>
    /// Whether a bill type gives an early-payment discount or charges a deferred penalty.
    /// </summary>
    public enum DiscountPenaltyType
    {
        EarlyPaymentDiscount,
        DeferredPenalty
    }
}
