using System;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

namespace Welririx.Billing.Debits
{
    public abstract class UnbilledDepositBase : UnbilledDebit
    {
        private decimal _unpaidAmount;

        public override decimal UnpaidAmount
        {
            get
            {
                // As the _unpaidAmount can change during the course of processes that calculate deposit
                // pay offs we want to ensure that if there is a payment available that reduces the debt
                // further than that we use that value instead.
                decimal depositBalance = decimal.MaxValue;
                // The balance query runs only for account keys above 1; otherwise the MaxValue
                // sentinel makes the stored amount win.
                if (AccountKey > 1)
                {
                    depositBalance = GetUnpaidBalance();

                }
                // The smaller of the two is returned, so a payment made during processing lowers
                // the debt: with 100 stored and a balance of 60, 60 is returned.
                return (depositBalance < _unpaidAmount) ? depositBalance : _unpaidAmount;
            }
            set
            {
                this._unpaidAmount = value; 
            }
        }

        /// <summary>
        /// Set the fully paid status of an Account.
        /// </summary>
        /// <param name="isPaid"></param>
        /// <returns></returns>
        protected override Result SetDebitStatusInternal(bool isPaid)
        {
            // The isPaid flag is ignored here; the account itself decides whether the deposit debt
            // is fully paid.
            Result result = Result.Success;
            /// PS-01242 - Always verify the full balance as we don't know what payment was just done of the 
            /// the balance and hence SetDebitStatus becomes irrelevent.
            IAccount account = (IAccount)ServerApplication.NewComponent(typeof(IAccount));
            // PS-01242 Find the account and incase full balance has been paid off update the account as FullyPaid and set FullPaid date.
            // if there is an payment after full payment that removes the fully paid state.
            account.AccountKey = this.AccountKey;
            result = result + account.VerifyFullyPaidStatusOnDepositDebt();
            return result;
        }

        /// <summary>
        /// Determine the balance to pay off the deposit account.
        /// </summary>
        /// <returns></returns>
        public override decimal GetUnpaidBalance()
        {
            // The result is never changed, so the exception branch is never taken.
            Result result = Result.Success;
            //use just to fetch the argument and return the result
            ILineItem InitialLineItem = (ILineItem)ServerApplication.NewComponent(typeof(ILineItem));

            //Setting the 'To Date' set to a very high number in order to include any future transactions (especially future dated adjustments).
            //If transactions are to be excluded there should be a way to specify the exact "To Date" from which the balance is wanted.
            double unpaidBalance = HelperMethods.VerifyDepositPayoffAmount(InitialLineItem.UserInfo, this.AccountKey, double.MaxValue);
            if (result.IsSuccess)
            {
                return Convert.ToDecimal(unpaidBalance);
            }
            else
            {
                throw new ResultException("Unable to determine the unpaid balance", result);
            }
        }

        /// <summary>
        /// Pay off the debt by first paying the debit, then crediting to
        /// the clear out the credit, leaving a debit amount =  to the debit amount.
        /// </summary>
        /// <param name="credit"></param>
        /// <returns></returns>
        public override Result PayDebit(IBillingCredit credit, decimal applyAmount)
        {
            // Unlike the base class, the debt payment row is added before the apply row, because
            // the apply row needs its transaction number.
            Result result = Result.Success;

            /// Look at the pay first and then pullup the apply.

            IBillingTransaction applyDebit = this.CreatePaymentTransaction();

            // the amount and type of this payment will
            // determine how the balance is cleared off.
            applyDebit.Amount = -1 * applyAmount;
            credit.SetCreditInformation(applyDebit);
            result = result + applyDebit.Add();

            IBillingTransaction payoffCredit = credit.CreateApplyTransaction();

            // Note that if it is a transfer credit, the reference transaction number will most
            // likely be assigned already, this is safe.
            if (result.IsSuccess && payoffCredit != null)
            {
                // Set reference transaction number to that of the debit transaction,
                // this could go in the row afterwards it is just that we need the 
                // applyDebit in order to be added first.
                (payoffCredit as IAccountTransaction).DepositTransaction.DepositTransactionNumber = applyDebit.TransactionNumber;
                payoffCredit.Amount = applyAmount;
                result = result + payoffCredit.Add();
            }

            return result;
        }

        public override IBillingTransaction CreatePaymentTransaction()
        {
            // Deposits write an IDepositTransaction rather than a plain account transaction.
            IDepositTransaction paymentDebit = ServerApplication.NewComponent(typeof(IDepositTransaction)) as IDepositTransaction;
            paymentDebit.TransactionType = TransactionType.DebtPayment;
            paymentDebit.TransactionDesignator = this.Designator;            
            paymentDebit.Account.AccountKey = this.AccountKey;
            return paymentDebit;
        }
    }
}
