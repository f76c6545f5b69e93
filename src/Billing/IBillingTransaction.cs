using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// What account and deposit transactions share when a credit pays a debit.
    /// </summary>
    public interface IBillingTransaction : IComponent
    {
        TransactionType TransactionType { get; set; }
        TransactionDesignator TransactionDesignator { get; set; }
        bool IsInternal { get; set; }
        decimal Amount { get; set; }
        long TransactionNumber { get; set; }
        long ReferenceTransactionNumber { get; set; }
        IAccount Account { get; set; }
        IPayment Payment { get; }
    }
}
