/*
 * An unbilled one-off charge debit: the payment transaction, charge keys, paid flag and payoff
 * amount all refer to the one-off charge whose key is DebitKey converted to int.
 */
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.CDR;
using System;

namespace Welririx.Billing.Debits
{
    public class UnbilledOneOffCharge : UnbilledDebit
    {
        #region IBillingDebit Members

        //Defect 23472 - Record Level Committment issue while paying debits
        public override IBillingTransaction CreatePaymentTransaction()
        {
            // The base transaction must implement IAccountTransaction for the one-off charge key
            // to be set on it.
            IBillingTransaction pyTransaction = base.CreatePaymentTransaction();
            ((IAccountTransaction)pyTransaction).OneoffCharge.OneoffChargeKey = (int)DebitKey;
            return pyTransaction;
        }

        /// <summary>
        /// Set the SDM_OOC paid status flag.  There are no further changes to the
        /// oneoffcharge.
        /// </summary>
        protected override Result SetDebitStatusInternal(bool isPaid)
        {
            IOneoffCharge oneoffCharge = ServerApplication.NewComponent<IOneoffCharge>();
            oneoffCharge.OneoffChargeKey = (int)DebitKey;
            // LoadByKey's result seeds the returned result; the paid flag is set only when it
            // succeeded and found the charge.
            Result result = oneoffCharge.LoadByKey();
            if (result.IsSuccess && !result.IsNoDataFound)
                result += oneoffCharge.SetPaidStatusFlag(isPaid);
            return result;
        }

        public override decimal GetUnpaidBalance()
        {
            Result result = Result.Success;

            // The payoff is looked up for this specific one-off charge key.
            IOneoffCharge oneoffCharge = ServerApplication.NewComponent<IOneoffCharge>();
            oneoffCharge.OneoffChargeKey = (int)DebitKey;
            double payOffAmount = NullDefault.DoubleDefault;
            // The payoff arrives through the ref argument; a failed lookup throws ResultException
            // instead of returning a value.
            result += oneoffCharge.GetOneoffChargePayOffAmount(ref payOffAmount);

            if (!result.IsSuccess)
            {
                throw new ResultException("Unable to determine the unpaid balance", result);
            }

            return Convert.ToDecimal(payOffAmount);
        }

        protected override IChargeKeys GetChargeKeys()
        {
            // Only OneoffChargeKey is filled in; the other keys are left unset.
            return new ChargeKeys { OneoffChargeKey = (int)DebitKey };
        }
        #endregion
    }
}
