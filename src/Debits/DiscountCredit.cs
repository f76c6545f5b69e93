using System.Linq;

using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Security;
using Welririx.Core.AccessControl;

using Welririx.Resources;

using Welririx.CT.Business;
using Welririx.CT.BillingCommon;

namespace Welririx.Billing.Debits
{
    public class DiscountCredit : BillingCredit
    {
        /// <summary>
        /// The Discount this credit corresponds to.
        /// </summary>
        private IOneoffCharge Discount
        {
            get;
            set;
        }

        /// <summary>
        /// The transaction on the discount account that created the credit
        /// </summary>
        private IAccountTransaction CreditTransaction
        {
            get;
            set;
        }

        /// <summary>
        /// Create a credit from a discount
        /// </summary>
        public DiscountCredit(IOneoffCharge discount)
        {
            this.Discount = discount;
            // Account transactions sum negative for a discount, so the sign is flipped to give a
            // positive credit. For example, transactions of -30 and 5 give a credit of 25.
            var transactions = discount.AccountTransactions.Cast<IAccountTransaction>();
            this.CreditTransaction =
                transactions.FirstOrDefault(x => x.TransactionType == TransactionType.Discount);

            this.CreditAmount =  -1M * transactions.Sum(x => x.Amount);
            
        }


        #region Overridden methods


        /// <summary>
        /// All discount credits can be applied to all LineItems.  
        /// </summary>
        public override Result CanCreditBeAppliedToThisLineItem(IBillingDebit debit, out bool canBeAppliedToThisLineItem)
        {
            canBeAppliedToThisLineItem = true;
            return Result.Success;           
        }

        /// <summary>
        /// Create an apply transaction based on the Discount credit transaction
        /// </summary>
        public override IBillingTransaction CreateApplyTransaction()
        {
            IAccountTransaction applyTransaction = ServerApplication.NewComponent<IAccountTransaction>();

            // The copy is taken first, so the user, date, designator, type and reference set below
            // override the copied values.
            applyTransaction.CopyFrom(this.CreditTransaction).Assert();
            applyTransaction.TransactionBy = UserSecurityService.CurrentUser.Employee;
            applyTransaction.TransactionDateTime = ServerApplication.GetDateNow();
            applyTransaction.TransactionDesignator = TransactionDesignator.Debit;
            applyTransaction.TransactionType = TransactionType.CreditApplied;
            applyTransaction.IsInternal = true;
            applyTransaction.ReferenceTransaction = this.CreditTransaction;
            return applyTransaction;
        }

        public override void SetCreditInformation(IBillingTransaction paymentTransaction)
        {
            paymentTransaction.IsInternal = false;
        }
        #endregion
    }
}
