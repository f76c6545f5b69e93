using System;
using Welririx.CDR;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.Debits
{
    public class UnbilledCDRInitialDeposit : UnbilledDepositBase
    {
        public override IBillingTransaction CreatePaymentTransaction()
        {
            // The debit key is the application fee key, narrowed to int.
            IBillingTransaction paymentDebit = base.CreatePaymentTransaction();
            ((IDepositTransaction)paymentDebit).ApplicationFee.ApplicationFeeKey = (int)this.DebitKey;
            return paymentDebit;
        }

        /// <summary>
        /// No need to do any processing logic - unless paid off we don't touch the permit
        /// </summary>
        /// <returns></returns>
        public override Result EvaluatePaidStatus()
        {
            // Unlike the base class, this also sends false when an amount is still due, so a fee
            // can be moved back to UnPaid.
            return this.SetDebitStatus(UnpaidAmount <= 0);
        }

        /// <summary>
        /// Set the paid status of an Initial Deposit. Determines the full balance on the initial deposit thus 
        /// possibly taking into account an Internal payment put in place between calls.
        /// PS-01242 - Always go to the database to determine the absoulte unpaid balance - if the balance 
        /// was obtained in the credit logic now it may have changed again.
        /// </summary>
        /// <param name="isPaid">input parameter is irrelevent but is used in mapping the calling logic - input always true if nothing given to pay and false if something was paid</param>
        /// <returns></returns>
        protected override Result SetDebitStatusInternal(bool isPaid)
        {
            Result result = Result.Success;
            IFee fee = (IFee)ServerApplication.NewComponent(typeof(IFee));
            // obtain the fee object
            fee.ApplicationFeeKey = (int)this.DebitKey;
            result = result + fee.LoadByKey();
            if (result.IsSuccess && !result.IsNoDataFound)
            {
                // Evaluate the paidstatus based on the information obtained on the fee again - PS-01242
                FeeStatus feeStatus = isPaid ? FeeStatus.Paid : FeeStatus.UnPaid;
                // The paid status is set against the fee's full total amount.
                result = result + HelperMethods.SetApplicationFeePaidStatus(fee, feeStatus, (double)fee.TotalAmount);
                if (result.IsSuccess)
                {
                    // The setting of the paid status above has the application state code within the Fee object set
                    // to 'Paid' or 'UnPaid'. We have to now transition to the next state based on if we have paid it off or not
                    result = result + fee.Application.ProcessNextState();
                }
                else
                if (!result.IsSuccess && result.Code == WorkFlowResultCode.WF_Unable_To_Complete_Task)
                {
                    // Must not be active in the Status workflow that contains the connect CIOs
                    // so clear the error and continue processing the credit debit paying algorithm
                    result = Result.Success;
                }
            }
            // A fee that is not found returns success and changes nothing.
            return result;
        }

        /// <summary>
        /// Determine the remaining balance to be paid off in cash of 
        /// the initial deposit.
        /// </summary>
        /// <returns></returns>
        public override decimal GetUnpaidBalance()
        {
            Result result = Result.Success;
            IFee fee = (IFee)ServerApplication.NewComponent(typeof(IFee));
            fee.ApplicationFeeKey = (int)this.DebitKey;
            // The payoff amount is written into this variable through a ref parameter.
            double feeBalance = Welririx.Core.Business.NullDefault.DoubleDefault;
            result = result + fee.GetCDRInitialDepositPayOffAmount(ref feeBalance);
            if (result.IsSuccess)
            {
                return Convert.ToDecimal(feeBalance);
            }
            else
            {
                throw new ResultException("Unable to determine the unpaid balance", result);
            }
        }

        protected override IChargeKeys GetChargeKeys()
        {
            return new ChargeKeys() { FeeKey = (int)DebitKey };
        }
    }
}
