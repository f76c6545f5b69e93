namespace Welririx.Billing.BillingCommon
{
    /// <summary>
    /// The kind of batch run a billing process context belongs to.
    /// </summary>
    public enum BillingSourceType
    {
        None,
        PenaltyRun,
        ReconcileRun
    }
}
