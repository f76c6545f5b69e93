namespace Welririx.Billing
{
    public enum PaymentPendingState
    {
        Available,
        Paid
    }
}
