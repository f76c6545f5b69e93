using System;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Business;
using Welririx.Billing.BillingCommon;
using Welririx.Security.BaseApplication;
using Welririx.Resources;

namespace Welririx.Billing.Debits
{
    /// <summary>
    /// A billed debit holds general functionality for
    /// a debt that has been billed, it has a valid
    /// LineItemKey when these objects are instantiated.
    /// </summary>
    public abstract class BilledDebit : BillingDebit
    {
        #region Charge Logic
        /// <summary>
        /// Makes a transaction that specifies 'Payment' as its TransactionDesignator
        /// and adds a new row to account_transaction. If this debit represents
        /// the original charge, then the chargekeys must be specified in this
        /// object, along with the fee and permit keys in the ApplicationFeeKey
        /// When a linepayment is performed.
        /// </summary>
        /// <returns></returns>
        public override IBillingTransaction CreatePaymentTransaction()
        {
            // The base sets DebtPayment, the designator and the account; this adds the line item.
            IAccountTransaction accountTransaction = (IAccountTransaction)base.CreatePaymentTransaction();
            accountTransaction.LineItem.LineItemKey = this.LineItemKey;

            // Retrieve the chargekeys (fee/permit, adjustment, oneoff), 
            // since these keys need to be updated in the next row for
            // a billed debit we need to regain them somehow.
            this.SetLineItemChargeKey(accountTransaction);

            return accountTransaction;
        }

        /// <summary>
        /// Update the next payment associated with this debit with
        /// the chargekeys.
        /// </summary>
        /// <param name="payTransaction"></param>
        private void SetLineItemChargeKey(IAccountTransaction payTransaction)
        {
            // This condition repeats the same test, so only the LinePayment designator skips the
            // lookup.
            if (payTransaction.TransactionDesignator != TransactionDesignator.LinePayment
                && payTransaction.TransactionDesignator != TransactionDesignator.LinePayment)
            {
                IAccountTransactionCollection coll = (IAccountTransactionCollection)ServerApplication.NewComponent(typeof(IAccountTransactionCollection));
                // Assert throws when loading fails; the first debt found supplies the charge keys.
                coll.LoadAllLineItemDebts(this.LineItemKey).Assert();

                if (coll.Count > 0)
                {
                    IAccountTransaction lineItemWithChargeKeys = (IAccountTransaction)coll[0];
                    payTransaction.ApplicationFee.ApplicationFeeKey = lineItemWithChargeKeys.ApplicationFee.ApplicationFeeKey;
                    payTransaction.Adjustment.AdjustmentKey = lineItemWithChargeKeys.Adjustment.AdjustmentKey;
                    payTransaction.OneoffCharge.OneoffChargeKey = lineItemWithChargeKeys.OneoffCharge.OneoffChargeKey;
                }
            }
        }

        /// <summary>
        /// Set the paid status of a line item or bill.
        /// </summary>
        /// <returns></returns>
        public override Result EvaluatePaidStatus()
        {
            return SetDebitStatus(this.UnpaidAmount <= 0);
        }

        protected override Result SetDebitStatusInternal(bool isPaid)
        {
            Result result = Result.Success;
            ILineItem lineItem = (ILineItem)ServerApplication.NewComponent(typeof(ILineItem));
            lineItem.LineItemKey = LineItemKey;
            result = result + lineItem.LoadByKey();
            if (result.IsSuccess && !result.IsNoDataFound)
            {
                if (isPaid)
                {
                    // As per PS-01180 the logic no longer requires to perform another check
                    // before setting the state to paid because we don't set the items as 
                    // returned anymore.
                    decimal amountDue = NullDefault.DecimalDefault;
                    
                    // create an account balance and within that determine the property based balance
                    AccountBalance accountBalance = new AccountBalance(lineItem.UserInfo, ServerApplication.GetDateNow());
                    // The balance is worked out as of now.
                    amountDue = accountBalance.GetUnpaidLineItemBalance(lineItem);
                    
                    // The amount due is rounded to cents before the compare, so 0.004 counts as
                    // paid and 0.005 does not.
                    isPaid = Math.Round(amountDue, 2) == NullDefault.DecimalDefault;
                    result = result + lineItem.SetPaidStatusFlagAndValidateDebts(isPaid);
                }
                else
                {
                    // Unpaid is stored directly without checking the balance.
                    result = result + lineItem.SetPaidStatusFlagAndValidateDebts(false);
                }
            }
            return result;
        }

        /// <summary>
        /// Reconstruct the chargekeys associated with this debit in instances
        /// where the charge keys were not specified.
        /// </summary>
        /// <returns></returns>
        protected override IChargeKeys GetChargeKeys()
        {
            IAccountTransactionCollection coll = (IAccountTransactionCollection)ServerApplication.NewComponent(typeof(IAccountTransactionCollection));
            coll.LoadAllLineItemDebts(this.LineItemKey).Assert();

            if (coll.Count > 0)
            {
                IAccountTransaction lineItemWithChargeKeys = (IAccountTransaction)coll[0];
                return new ChargeKeys() 
                {
                    FeeKey = lineItemWithChargeKeys.ApplicationFee.ApplicationFeeKey,
                    AdjustmentKey = lineItemWithChargeKeys.Adjustment.AdjustmentKey, 
                    OneoffChargeKey = lineItemWithChargeKeys.OneoffCharge.OneoffChargeKey 
                };
            }

            // A line item with no debts gives empty charge keys rather than null.
            return new ChargeKeys();
        }
        #endregion
    }
}
