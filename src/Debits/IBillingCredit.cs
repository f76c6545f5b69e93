using Welririx.Core;

namespace Welririx.Billing.Debits
{
    /// <summary>
    /// A credit that can pay billing debits.
    /// </summary>
    public interface IBillingCredit : ICredit
    {
        Result CanCreditBeAppliedToThisLineItem(IBillingDebit debit, out bool canBeAppliedToThisLineItem);
        void SetCreditInformation(IBillingTransaction paymentTransaction);
    }
}
