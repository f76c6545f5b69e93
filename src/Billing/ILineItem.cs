/*
 * Line item contract, implemented by LineItem.
 */
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A line item of a bill.
    /// </summary>
    public interface ILineItem : IComponent
    {
        long LineItemKey { get; set; }
        ILineItemSetup LineItemSetup { get; }
        bool IsPaid { get; }
        Result SetPaidStatusFlag(bool isPaid);
        /// <summary>
        /// Unlike SetPaidStatusFlag, this also updates the one-off charges and adjustments its
        /// debts bill, all in one transaction that rolls back on any failure.
        /// </summary>
        Result SetPaidStatusFlagAndValidateDebts(bool isPaid);
        Result GetPenaltyPayOffAmount(ref double amount);
        /// <summary>
        /// The two pay-off amounts split transactions by designator: late fees and finance charges
        /// versus all others, where a null designator counts as other.
        /// </summary>
        Result GetNonPenaltyPayOffAmount(ref double amount);
    }
}
