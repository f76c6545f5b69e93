/*
 * Turns an overpayment account transaction into a credit that can pay debits. The base constructor
 * fills the credit from the transaction's payment, then the account and amount are replaced from
 * the transaction itself. In BillingDebit.PayDebit, the refund built by CreateApplyTransaction is
 * added first, and the payment debit, stamped by SetCreditInformation, then references its
 * transaction number.
 */
using Welririx.Core;
using Welririx.Core.Business;
using System;

namespace Welririx.Billing.Debits
{
    public class OverPaymentCredit : PaymentCredit
    {
        private IAccountTransaction OverPaymentTransaction { get; set; }

        public OverPaymentCredit(IAccountTransaction overpaymentTransaction)
            : base(overpaymentTransaction.Payment)
        {
            this.OverPaymentTransaction = overpaymentTransaction;

            // Account keys below 1 keep the account the base constructor took from the payment.
            if (overpaymentTransaction.Account.AccountKey >= 1)
            {
                this.Account = overpaymentTransaction.Account;
            }
            double overpaymentAmount;
            DateTime asOfDate = ServerApplication.GetDateNow();
            // Replaces the payment's full amount with only what is still unapplied as of now,
            // returned as a double.
            overpaymentTransaction.CalculateUnappliedOverPaymentAmount(asOfDate, out overpaymentAmount);
            this.CreditAmount = Convert.ToDecimal(overpaymentAmount);
        }

        public override IBillingTransaction CreateApplyTransaction()
        {
            IBillingTransaction applyTransaction = (IBillingTransaction)ServerApplication.NewComponent(typeof(IAccountTransaction));
            applyTransaction.Account.AccountKey = this.Account.AccountKey;
            applyTransaction.TransactionType = TransactionType.Payment;
            applyTransaction.TransactionDesignator = TransactionDesignator.Refund;
            // Links the refund back to the overpayment transaction it draws on.
            applyTransaction.ReferenceTransactionNumber = this.OverPaymentTransaction.TransactionNumber;
            applyTransaction.Payment.PaymentKey = this.OverPaymentTransaction.Payment.PaymentKey;
            applyTransaction.IsInternal = false; // Need to be set to false for validation.
            
            return applyTransaction;
        }

        /// <summary>
        /// Called from the debit or a payment using an overpayment transaction
        /// as its source.
        /// </summary>
        /// <param name="paymentTransaction"></param>
        public override void SetCreditInformation(IBillingTransaction paymentTransaction)
        {
            paymentTransaction.IsInternal = false;
            // CreditKey holds the payment key set by the base constructor, so both transactions
            // point at the same payment.
            paymentTransaction.Payment.PaymentKey = this.CreditKey;
        }
    }
}
