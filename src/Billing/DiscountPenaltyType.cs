namespace Welririx.Billing
{
    /// <summary>
    /// Whether a bill type gives an early-payment discount or charges a deferred penalty; 0 (or
    /// no value) is neither.
    /// </summary>
    public enum DiscountPenaltyType
    {
        EarlyPaymentDiscount = 1,
        DeferredPenalty = 2
    }
}
