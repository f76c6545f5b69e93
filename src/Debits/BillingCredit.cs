/*
 * Provides the shared data and default behaviour for credits that can be applied to billing
 * debits. Subclasses decide which line items a credit may pay and how to mark the payment
 * transaction. The default CreateApplyTransaction returns a CreditApplied account transaction for
 * the credit's account, and subclasses may override it.
 */
using System;

using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Security;
using Welririx.Core.AccessControl;

using Welririx.Resources;

using Welririx.CT.Business;
using Welririx.CT.BillingCommon;

namespace Welririx.Billing.Debits
{
    /// <summary>
    /// Defines the object that represent a credit that can be applied to a specified debit. 
    /// </summary>
    public abstract class BillingCredit : IBillingCredit, ICredit
    {
        #region ICredit Members

        /// <summary>
        /// Read from the security service on each access, so it gives the user current at that
        /// moment rather than the one who created the credit.
        /// </summary>
        public IAccessUser User
        {
            get
            {
                return UserSecurityService.CurrentUser;
            }
        }

        public int CreditKey
        {
            get;
            set;
        }

        public decimal CreditAmount
        {
            get;
            set;
        }

        public IAccount Account
        {
            get;
            set;
        }

        public DateTime CreditDate
        {
            get;
            set;
        }

        public string CreditForm
        {
            get;
            set;
        }

        public PaymentPendingState CreditPendingType
        {
            get;
            set;
        }

        public virtual IBillingTransaction CreateApplyTransaction()
        {
            IBillingTransaction transaction = ServerApplication.NewComponent<IAccountTransaction>();
            // Account must be set before this call, because its key is read here.
            transaction.Account.AccountKey = Account.AccountKey;
            transaction.TransactionType = TransactionType.CreditApplied;

            return transaction;
        }

        #endregion

        #region IBillingCredit Members

        public abstract Result CanCreditBeAppliedToThisLineItem(IBillingDebit debit, out bool canBeAppliedToThisLineItem);
        public abstract void SetCreditInformation(IBillingTransaction paymentTransaction);

        #endregion
    }
    
}
