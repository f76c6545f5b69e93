namespace Welririx.Billing
{
    public enum DiscountPenaltyType
    {
        EarlyPaymentDiscount,
        DeferredPenalty
    }
}
