/*
 * Adjustment contract. When a line item's paid status changes, LineItem reaches adjustments
 * through a debt's Adjustment and casts them to IPaidStatusFlagManager, so an adjustment used that
 * way must also implement that interface and be updatable.
 */
using System;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Resources;

namespace Welririx.Billing
{
    /// <summary>
    /// An adjustment of an account.
    /// </summary>
    public interface IAdjustment : IComponent
    {
        int AdjustmentKey { get; set; }
        IAccount Account { get; }
        DateTime AdjustmentDateTime { get; set; }
        ILineItemSetup AdjustmentTypeSetup { get; }
        TransactionDesignator TransactionDesignator { get; set; }
        IEmployee AdjustedBy { get; }
        IBillType BillType { get; }
        decimal Amount { get; set; }
        ApprovalStatus Status { get; set; }
        bool IsPropertyBased { get; set; }
        IComments Comments { get; }
        Result Add(bool validate, long referenceTransactionNumber);
        Result SetPaidStatusFlag(bool isPaid);
        /// <summary>
        /// Takes the amount by ref, as the pay-off methods of LineItem and OneoffCharge do; those
        /// pass it on to AccountTransaction.SumAmounts.
        /// </summary>
        Result GetDebitAdjustmentPayOffAmount(ref double amount);
        Result CalculateUnappliedCreditAdjustmentAmount(DateTime asOfDate, out double amount);
    }
}
