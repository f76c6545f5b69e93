/*
 * Reports the unpaid balance of this billed debit as the non-penalty payoff amount of its line
 * item, returned through a ref argument; a failed lookup throws ResultException rather than
 * returning a default.
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing.Debits
{
    public class BilledServiceBasedPR : BilledDebit
    {
        public override decimal GetUnpaidBalance()
        {
            Result result = Result.Success;

            ILineItem payOffLineItem = ServerApplication.NewComponent<ILineItem>();
            payOffLineItem.LineItemKey = LineItemKey;
            double payOffAmount = NullDefault.DoubleDefault;
            result += payOffLineItem.GetNonPenaltyPayOffAmount(ref payOffAmount); //Change made to consider meter charges as charges

            if (!result.IsSuccess)
            {
                throw new ResultException("Unable to determine the unpaid balance", result);
            }

            return Convert.ToDecimal(payOffAmount);
        }
    }
}
