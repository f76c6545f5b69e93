namespace Welririx.Billing
{
    /// <summary>
    /// The pending state of a payment.
    /// </summary>
    public enum PaymentPendingState
    {
        Available,
        Paid
    }
}
