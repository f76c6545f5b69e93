namespace Welririx.Billing
{
    public enum BillingFeatureSwitches
    {
        WelririxDecimals,
        AdvancedApproval,
        AdvancedApprovalAndDemandGeneration
    }
}
