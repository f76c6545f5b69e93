using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;
using System;

namespace Welririx.Billing.Debits
{
    public partial class PaymentCredit : BillingCredit
    {
        /// <summary>
        /// The payment is kept so subclasses can reach its key and account, but every credit field
        /// below is copied once at construction and is not refreshed if the payment changes.
        /// </summary>
        public IPayment Payment { get; set; }

        public PaymentCredit(IPayment payment)
        {
            this.Payment = payment;
            this.CreditKey = payment.PaymentKey;
            this.CreditAmount = payment.Amount;
            this.Account = payment.Account;
            this.CreditDate = payment.ReceivedDateTime;
            this.CreditForm = payment.Method;
            this.CreditPendingType = payment.PendType;
        }

        /// <summary>
        /// Only a line item that is not Available is checked further; an Available line item can
        /// always take this payment.
        /// </summary>
        public override Result CanCreditBeAppliedToThisLineItem(IBillingDebit debit, out bool canBeAppliedToThisLineItem)
        {
            Result result = Result.Success;
            canBeAppliedToThisLineItem = true;

            ILineItemPendingStatesCollection pendingStatesCollection = 
                (ILineItemPendingStatesCollection)ServerApplication.NewComponent(typeof(ILineItemPendingStatesCollection));

            if (debit.PendingState != LineItemPendingStatus.Available)
            {
                DBOperativeCollection selectOperatives = new DBOperativeCollection();
                DBOperativeCollection whereOperatives = new DBOperativeCollection();
                DBOperativeCollection sortOperatives = new DBOperativeCollection();

                // Only select these statement fields.
                selectOperatives.Add(new IDOperativeByCommonID("Billing", "LineItemPendingStates"));
                whereOperatives.Add(new IDOperativeByCommonID("Billing", "LineItemPendingStates.LineItem", ComparisonOperator.Equal, debit.LineItemKey));
                sortOperatives.Add(new IDOperativeByCommonID("Billing", "LineItemPendingStates.AddedDateTime", OrderByDirection.Ascending));
                // The pending states are loaded oldest first, so any later check sees them in the
                // order they were added.
                result = result + pendingStatesCollection.Load(selectOperatives, whereOperatives, sortOperatives);

                if (result.IsSuccess)
                {
                    // The payment has no pending states, need to check the pending component values to 
                    // determine if it should also be paid.
                    if (pendingStatesCollection.Count == 0
                        && (this.CreditPendingType.Equals(PaymentPendingState.Available) || this.CreditPendingType.Equals(PaymentPendingState.Paid)))
                    {
                        // With no pending states recorded, only an Available or Paid payment may
                        // pay a held line item.
                        canBeAppliedToThisLineItem = true;
                    }
                    else if (pendingStatesCollection.Count > 0)
                    {
                        // Check the amounts and types the credit can be applied to using the pending hold configurations.
                        result = result + this.IsPendingStateValidToPayThisLineItem(debit.LineItemKey, ref canBeAppliedToThisLineItem, pendingStatesCollection);
                    }
                    else
                    {
                        // The payment has no pending states and the fee is pending, don't pay the fee
                        canBeAppliedToThisLineItem = false;  // Set to false to inform it will not occur.
                        // This is a warning, not an error, so the caller can skip this line item
                        // and keep applying the credit to others.
                        result = result + new Result(this, 4425965L, ResultSeverity.Warning, "Payment (" + Converter.CastToString(this.CreditKey) + " cannot be used to pay the non pending LineItem (" + Converter.CastToString(debit.LineItemKey) + ") in CanPaymentBeAppliedToThisLineItem().");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// CreateApplyTransaction is not used in Payment as the acutal payment is stored in the associated AccountTransaction record, unlike 
        /// the OverPayment and Transfer where the amount is stored in the AccountTransaction record and needs to be tied to a payment record.
        /// </summary>
        /// <returns></returns>
        public override IBillingTransaction CreateApplyTransaction() { return null; }

        /// <summary>
        /// The debt payment row carries this payment's key, tying the line payment back to the
        /// received payment.
        /// </summary>
        public override void SetCreditInformation(IBillingTransaction paymentTransaction)
        {
            paymentTransaction.Payment.PaymentKey = this.CreditKey;
        }
    }
}
