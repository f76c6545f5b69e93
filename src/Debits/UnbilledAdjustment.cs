/*
 * An unbilled adjustment debit whose payment transaction, charge keys, paid flag and payoff all
 * refer to the adjustment whose key is DebitKey converted to int.
 */
using Welririx.Core;
using Welririx.CDR;
using Welririx.Core.Business;
using System;

namespace Welririx.Billing.Debits
{
    //Defect 23472 - Record Level Committment issue while paying debits
    public class UnbilledAdjustment : UnbilledDebit
    {
        public override IBillingTransaction CreatePaymentTransaction()
        {
            // The base payment transaction is cast to IAccountTransaction so the adjustment key
            // can be stamped on it.
            IAccountTransaction pyTransaction = (IAccountTransaction)base.CreatePaymentTransaction();
            pyTransaction.Adjustment.AdjustmentKey = (int)DebitKey;
            return pyTransaction;
        }
        /// <summary>
        /// Set the SDM_AOP paid status flag.  There are no further changes to the
        /// adjustment.
        /// </summary>
        protected override Result SetDebitStatusInternal(bool isPaid)
        {
            Result result = Result.Success;
            IAdjustment adjustment = ServerApplication.NewComponent<IAdjustment>();
            adjustment.AdjustmentKey = (int)DebitKey;
            result += adjustment.LoadByKey();
            // The paid flag is written only when the adjustment loads and a row is found; a
            // missing adjustment leaves the flag untouched and returns the load result.
            if (result.IsSuccess && !result.IsNoDataFound)
                result += adjustment.SetPaidStatusFlag(isPaid);
            return result;
        }
        public override decimal GetUnpaidBalance()
        {
            Result result = Result.Success;
            // The payoff is looked up for this specific adjustment key.
            IAdjustment adjustment = ServerApplication.NewComponent<IAdjustment>();
            adjustment.AdjustmentKey = (int)DebitKey;
            double payOffAmount = NullDefault.DoubleDefault;
            // A failed payoff lookup throws ResultException rather than reporting zero.
            result += adjustment.GetDebitAdjustmentPayOffAmount(ref payOffAmount);
            if (!result.IsSuccess)
            {
                throw new ResultException("Unable to determine the unpaid balance", result);
            }
            return Convert.ToDecimal(payOffAmount);
        }
        protected override IChargeKeys GetChargeKeys()
        {
            // Only the adjustment key is set; the other charge keys are left unset.
            return new ChargeKeys { AdjustmentKey = (int)DebitKey };
        }
    }
}
