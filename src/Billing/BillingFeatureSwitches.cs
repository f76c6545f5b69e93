namespace Welririx.Billing
{
    /// <summary>
    /// The billing feature switches; the value is the key of the switch row.
    /// </summary>
    public enum BillingFeatureSwitches
    {
        WelririxDecimals,
        AdvancedApproval,
        AdvancedApprovalAndDemandGeneration
    }
}
