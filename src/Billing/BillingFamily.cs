namespace Welririx.Billing
{
    /// <summary>
    /// The billing family of a line item setup or bill type (BILLINGFAMILY).
    /// </summary>
    public enum BillingFamily
    {
        General = 1,
        OneOffCharge = 2
    }
}
