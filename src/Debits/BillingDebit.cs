using System;
using System.Linq;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Business;
using Welririx.Billing.BillingCommon;
using Welririx.Resources;
using Welririx.Core.Security;

namespace Welririx.Billing.Debits
{
    /// <summary>
    /// Abstract class for a billing debit. This object will help to
    /// deal with logic concerning and derived from a debit in the
    /// BillingBreakdown and Transaction Details.
    /// </summary>
    public abstract class BillingDebit : IBillingDebit, IDebit
    {
        /// <summary>
        /// The user is read from the current security context on each access; transactions made by
        /// the derived classes are stamped with this user's employee ID.
        /// </summary>
        public IAccessUser User
        {
            get { return UserSecurityService.CurrentUser; }
        }

        #region Properties

        public int AccountKey { get; set; }

        /// <summary>
        /// The penalty key from an unbilled debit, this value
        /// is not used within the pay debit algorithm. 
        /// </summary>
        public int PenaltyKey { get; set; }

        public long DebitKey { get; set; }
        public int BillTypeKey { get; set; }
        public LineItemSetupTypeIndicator TypeIndicator { get; set; }
        public TransactionDesignator Designator { get; set; }
        public BillingFamily BillingFamily { get; set; }
        public int BillKey { get; set; }
        public DateTime BillDueDate { get; set; }

        public long LineItemKey { get; set; }
        public LineItemPendingStatus PendingState { get; set; }
        public decimal AllocatedAmount { get; set; }
        public virtual decimal UnpaidAmount { get; set; }
        public bool HasChanged { get; set; }
        public bool IsPaid { get; set; }
        public DateTime AddDateTime { get; set; }
        public int PaySpecificOrder { get; set; }
        public int BillTypePayOrder { get; set; }
        public int PayOrder { get; set; }
        public PaymentApplicationRule PaymentApplicationRule { get; set; }
        public bool PayDepositFirst { get; set; }

        #endregion

        /// <summary>
        /// Chargekeys should be indicated at creation, in
        /// the charges section see ID4902 for an example
        /// of this.
        /// </summary>
        protected IChargeKeys _chargeKeys;

        /// <summary>
        /// Returns the charge keys which indicate what transactions contributed to this
        /// debit.
        /// </summary>
        /// <returns></returns>
        protected abstract IChargeKeys GetChargeKeys();

        /// <summary>
        /// Charge keys property. This property relies on the ChargeKey abstract
        /// method to populate the keys.
        /// </summary>
        public IChargeKeys ChargeKeys
        {
            get
            {
                // The charge keys are built once on first use and cached, so later changes are not
                // seen unless the field is reset.
                if (_chargeKeys == null)
                {
                    _chargeKeys = this.GetChargeKeys();
                }
                return _chargeKeys;
            }
        }

        /// <summary>
        /// This object relies on another object to apply to it.
        /// 
        /// a TransactionType of 9 is a 'Debt Payment'
        /// </summary>
        /// <param name="credit"></param>
        /// <returns></returns>
        public virtual Result PayDebit(IBillingCredit credit, decimal applyAmount)
        {
            // The apply transaction is added first so its transaction number can be the reference
            // of the payment row.
            Result result = Result.Success;

            IBillingTransaction applyDebit = credit.CreateApplyTransaction();
            // A null apply transaction, as from a plain payment, means only the debt payment row
            // is written.
            if (applyDebit != null)
            {
                applyDebit.Amount = applyAmount;
                result = result + applyDebit.Add();
            }

            if (result.IsSuccess)
            {
                IBillingTransaction paymentDebit = this.CreatePaymentTransaction();
                if (applyDebit != null)
                {
                    paymentDebit.ReferenceTransactionNumber = applyDebit.TransactionNumber;
                }
                // The debt payment row has the opposite sign to the apply amount, so 40.00 applied
                // writes -40.00.
                paymentDebit.Amount = -1 * applyAmount;
                credit.SetCreditInformation(paymentDebit);
                // The credit sets its key on the row before it is added.
                result = result + paymentDebit.Add();
            }
            return result;
        }
        
        /// <summary>
        /// Create the payment debit for the billing debit.
        /// </summary>
        /// <returns></returns>
        public virtual IBillingTransaction CreatePaymentTransaction()
        {
            IBillingTransaction paymentDebit = ServerApplication.NewComponent(typeof(IAccountTransaction)) as IBillingTransaction;
            paymentDebit.TransactionType = TransactionType.DebtPayment;
            paymentDebit.TransactionDesignator = this.Designator;
            paymentDebit.Account.AccountKey = this.AccountKey;
            return paymentDebit;
        }

        /// <summary>
        /// This method protects the setting of the isPaid state of the debit
        /// in the SetDebitStatusInternal function by ensuring this property
        /// is always set.
        /// </summary>
        /// <param name="isPaid"></param>
        /// <returns></returns>
        public Result SetDebitStatus(bool isPaid)
        {
            // IsPaid is set before the status is persisted, so the flag changes even if
            // SetDebitStatusInternal fails.
            this.IsPaid = isPaid;
            return this.SetDebitStatusInternal(isPaid);
        }

        /// <summary>
        /// Process the current credit amount against the outstanding
        /// balance and evaluate the paid status accordingly.
        /// The debit amount must be equal to the CreditAmount, thus the
        /// decimal comparisons to 0.
        /// </summary>
        /// <returns></returns>
        public virtual Result EvaluatePaidStatus()
        {
            Result result = Result.Success;
            // Only a zero or negative unpaid amount marks the debit paid; a positive amount never
            // clears the paid status here.
            if (this.UnpaidAmount <= 0)
            {
                result = result + this.SetDebitStatus(true);
            }
            return result;
        }

        /// <summary>
        /// Set the paid state of the appropriate charge to indicate
        /// isPaid.
        /// </summary>
        /// <param name="isPaid"></param>
        /// <returns>Result</returns>
        protected abstract Result SetDebitStatusInternal(bool isPaid);

        /// <summary>
        /// Helper method to support the method EvaluatePaidStatus in some child classes.
        /// </summary>
        /// <returns></returns>
        public abstract decimal GetUnpaidBalance();
    }
}
