using Welririx.Core;

namespace Welririx.Billing.Debits
{
    public interface IBillingCredit : ICredit
    {
        Result CanCreditBeAppliedToThisLineItem(IBillingDebit debit, out bool canBeAppliedToThisLineItem);
        void SetCreditInformation(IBillingTransaction paymentTransaction);
    }
}
