namespace Welririx.Billing.Debits
{
    public interface IDebit
    {
        decimal UnpaidAmount { get; set; }
    }
}
