namespace Welririx.Billing.BillingCommon
{
    public enum BillingSourceType
    {
        None,
        PenaltyRun,
        ReconcileRun
    }
}
