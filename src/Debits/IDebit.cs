namespace Welririx.Billing.Debits
{
    /// <summary>
    /// A debit with an unpaid amount.
    /// </summary>
    public interface IDebit
    {
        decimal UnpaidAmount { get; set; }
    }
}
