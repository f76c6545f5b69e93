using System;
using Welririx.Core;

namespace Welririx.Billing.Debits
{
    public partial class PaymentCredit
    {
        private Result IsPendingStateValidToPayThisLineItem(long lineItemKey, ref bool canBeAppliedToThisLineItem, ILineItemPendingStatesCollection pendingStates)
        {
            throw new NotImplementedException();
        }
    }
}
