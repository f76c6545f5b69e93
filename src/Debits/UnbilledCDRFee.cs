/*
 * An unbilled application fee debit identified by DebitKey. Paying it stamps the fee key on the
 * payment transaction. Once nothing is left unpaid, the fee is marked Paid and its application is
 * moved to its next workflow state.
 */
using Welririx.Core;
using Welririx.CDR;
using Welririx.Core.Business;
using System;

namespace Welririx.Billing.Debits
{
    public class UnbilledCDRFee : UnbilledDebit
    {
        //Defect 23472 - Record Level Committment issue while paying debits
        public override IBillingTransaction CreatePaymentTransaction()
        {
            IAccountTransaction pyTransaction = (IAccountTransaction)base.CreatePaymentTransaction();
            pyTransaction.ApplicationFee.ApplicationFeeKey = (int)DebitKey;
            return pyTransaction;
        }
        public override Result EvaluatePaidStatus()
        {
            // The debit counts as paid when UnpaidAmount is zero or negative, so 0 or -5 gives
            // true and 12.50 gives false.
            return (SetDebitStatus(this.UnpaidAmount <= 0));
        }

        protected override Result SetDebitStatusInternal(bool isPaid)
        {
            Result result = Result.Success;
            IFee fee = ServerApplication.NewComponent<IFee>();
            fee.ApplicationFeeKey = (int)DebitKey;
            result += fee.LoadByKey();
            if (result.IsSuccess && !result.IsNoDataFound)
            {
                // Unpaid fees go back to ReadyToProcess; the fee's TotalAmount is passed as a
                // double with either status.
                result += BillingCommon.HelperMethods.SetApplicationFeePaidStatus(fee, isPaid ? FeeStatus.Paid : FeeStatus.ReadyToProcess, (double)fee.TotalAmount);
                if (result.IsSuccess)
                {
                    // The application advances to its next state only after the fee status update
                    // succeeded.
                    result += fee.Application.ProcessNextState();
                }
                else if (!result.IsSuccess && result.Code == WorkFlowResultCode.WF_Unable_To_Complete_Task)
                {
                    result = Result.Success;
                }
            }
            return result;
        }
        public override decimal GetUnpaidBalance()
        {
            Result result = Result.Success;
            IFee payOffFee = ServerApplication.NewComponent<IFee>();
            payOffFee.ApplicationFeeKey = (int)DebitKey;
            double payOffAmount = NullDefault.DoubleDefault;
            result += payOffFee.GetCDRApplicationFeePayOffAmount(ref payOffAmount);
            if (!result.IsSuccess)
            {
                throw new ResultException("Unable to determine the unpaid balance", result);
            }
            return Convert.ToDecimal(payOffAmount);
        }
        protected override IChargeKeys GetChargeKeys()
        {
            return new ChargeKeys { FeeKey = (int)DebitKey };
        }
    }
}
