namespace Welririx.Billing
{
    public enum BillingFamily
    {
        General = 1,
        OneOffCharge = 2
    }
}
