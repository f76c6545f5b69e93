using System.Linq;
using Welririx.Core;

namespace Welririx.Billing.Debits
{
    public partial class PaymentCredit
    {
        /// <summary>
        /// The newest pending state of the line item (the last one added) holds the holds in force.
        /// A line item with no hold left, or held only by a payment arrangement (payments go
        /// towards the arrangement), can take this payment. Any other hold (dispute, collections,
        /// bankruptcy, address or parcel lien, budget billing variance) keeps the payment off the
        /// line item: it is skipped with a warning, so the payment goes on to the other debits.
        /// </summary>
        private Result IsPendingStateValidToPayThisLineItem(long lineItemKey, ref bool canBeAppliedToThisLineItem, ILineItemPendingStatesCollection pendingStates)
        {
            Result result = Result.Success;

            var currentState = pendingStates.Cast<LineItemPendingState>().Last();
            var blockingHolds = currentState.Holds.Where(x => x != LineItemPendingStatus.PaymentArrangement).ToList();

            canBeAppliedToThisLineItem = blockingHolds.Count == 0;
            if (!canBeAppliedToThisLineItem)
            {
                result += new Result(this, 4425966L, ResultSeverity.Warning, "Payment (" + Converter.CastToString(this.CreditKey) + ") cannot be used to pay the LineItem ("
                    + Converter.CastToString(lineItemKey) + ") held by " + string.Join(", ", blockingHolds) + " in IsPendingStateValidToPayThisLineItem().");
            }

            return result;
        }
    }
}
