namespace Welririx.Billing
{
    public enum PaymentApplicationRule
    {
        AnyOutstandingCharge,
        DoNotDistributePayment,
        AccountMinimumPaymentDue,
        TotalPaymentDue
    }
}
