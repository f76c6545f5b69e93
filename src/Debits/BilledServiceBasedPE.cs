/*
 * Reports the unpaid balance of this billed debit as the penalty payoff amount of its line item,
 * converted to decimal, and throws ResultException when the lookup fails.
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing.Debits
{
    public class BilledServiceBasedPE : BilledDebit
    {
        public override decimal GetUnpaidBalance()
        {
            Result result = Result.Success;

            ILineItem payOffLineItem = ServerApplication.NewComponent<ILineItem>();
            payOffLineItem.LineItemKey = LineItemKey;
            // The payoff comes back through the ref argument, starting from
            // NullDefault.DoubleDefault.
            double payOffAmount = NullDefault.DoubleDefault;
            result += payOffLineItem.GetPenaltyPayOffAmount(ref payOffAmount);

            if (!result.IsSuccess)
            {
                throw new ResultException("Unable to determine the unpaid balance", result);
            }

            return Convert.ToDecimal(payOffAmount);
        }
    }
}
