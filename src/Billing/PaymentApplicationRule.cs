namespace Welririx.Billing
{
    /// <summary>
    /// How a payment may be spread over the debits of a bill type.
    /// </summary>
    public enum PaymentApplicationRule
    {
        AnyOutstandingCharge,
        DoNotDistributePayment,
        AccountMinimumPaymentDue,
        TotalPaymentDue
    }
}
