using Welririx.Core.Business;
using Welririx.Core;

namespace Welririx.Billing
{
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
