/*
 * Represents an unapplied credit adjustment as a billing credit that can pay any debit line item.
 * The constructor takes the key, account and date from the adjustment and sets the credit to the
 * amount still unapplied as of the current server time. CreateApplyTransaction builds the
 * CreditApplied transaction that refers back to the adjustment's first transaction.
 */
using System;
using System.Linq;

using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Logging;

using Welririx.Resources;

using Welririx.CT.Business;
using Welririx.CT.BillingCommon;

namespace Welririx.Billing.Debits
{

    public class AdjustmentCredit : BillingCredit
    {
        /// <summary>
        /// The Adjustment this credit corresponds too.
        /// </summary>
        public IAdjustment Adjustment
        {
            get;
            set;
        }

        /// <summary>
        /// Create a credit from an adjustment
        /// </summary>
        public AdjustmentCredit(IAdjustment creditAdjustment)
        {
            this.Adjustment = creditAdjustment;
            // The adjustment key doubles as CreditKey, which CreateApplyTransaction uses to find
            // the adjustment's transaction.
            this.CreditKey = creditAdjustment.AdjustmentKey;
            double creditAmount;
            // A constructor cannot return a Result, so the calculation's outcome goes through
            // Assert; the amount arrives as a double and is converted to decimal.
            creditAdjustment.CalculateUnappliedCreditAdjustmentAmount(ServerApplication.GetDateNow(), out creditAmount).Assert();
            this.CreditAmount = Convert.ToDecimal(creditAmount);
            this.Account = creditAdjustment.Account;
            this.CreditDate = creditAdjustment.AdjustmentDateTime;
        }

        public override IBillingTransaction CreateApplyTransaction()
        {
            // This override builds its own transaction instead of calling the base, so it sets the
            // account and transaction type itself.
            IAccountTransaction applyTransaction = ServerApplication.NewComponent<IAccountTransaction>();
            applyTransaction.TransactionDesignator = TransactionDesignator.Adjustment;
            applyTransaction.TransactionType = TransactionType.CreditApplied;
            applyTransaction.Account.AccountKey = Account.AccountKey;

            IAccountTransaction credittrans = ServerApplication.NewComponent<IAccountTransaction>();
            IAccountTransactionCollection credittranscol = ServerApplication.NewComponent<IAccountTransactionCollection>();
            credittranscol.LoadFirstAdjustmentTransaction(this.CreditKey).Assert();
            // Only the first adjustment transaction is used; with none, an ArgumentException is
            // thrown, since the method returns a transaction rather than a Result.
            if (credittranscol.Count > 0)
            {
                credittrans = credittranscol[0] as IAccountTransaction;
            }
            else
            {
                throw new ArgumentException("Unable to locate the adjustment transaction for adjustment " + this.CreditKey);
            }

            applyTransaction.Adjustment.AdjustmentKey = this.CreditKey;
            // The applied transaction refers to the adjustment's own transaction number and line
            // item, linking the two records.
            applyTransaction.ReferenceTransaction.TransactionNumber = credittrans.TransactionNumber;
            applyTransaction.LineItem.LineItemKey = credittrans.LineItem.LineItemKey;
            applyTransaction.IsInternal = false;
            return applyTransaction;
        }

        #region Overridden methods

        /// <summary>
        /// A credit adjustment may pay any line item.
        /// </summary>
        public override Result CanCreditBeAppliedToThisLineItem(IBillingDebit debit, out bool canBeAppliedToThisLineItem)
        {
            canBeAppliedToThisLineItem = true;
            return Result.Success;
        }

        public override void SetCreditInformation(IBillingTransaction paymentTransaction)
        {
            paymentTransaction.IsInternal = false;
        }
        #endregion
    }
}
