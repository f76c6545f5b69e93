/*
 * Declares a billing debit that extends IDebit with the keys, dates, flags and ordering values
 * that payment code sorts and filters on. It also adds the calls that pay it from an
 * IBillingCredit, re-evaluate or set its paid status, and create its payment transaction.
 */
using System;
using Welririx.Core;

namespace Welririx.Billing.Debits
{
    /// <summary>
    /// A billing debit as the payment code sorts, filters and pays it.
    /// </summary>
    public interface IBillingDebit : IDebit
    {
        int AccountKey { get; set; }
        int PenaltyKey { get; set; }
        long DebitKey { get; set; }
        int BillTypeKey { get; set; }
        LineItemSetupTypeIndicator TypeIndicator { get; set; }
        TransactionDesignator Designator { get; set; }
        BillingFamily BillingFamily { get; set; }
        int BillKey { get; set; }
        DateTime BillDueDate { get; set; }
        long LineItemKey { get; set; }
        LineItemPendingStatus PendingState { get; set; }
        decimal AllocatedAmount { get; set; }
        bool IsPaid { get; set; }
        DateTime AddDateTime { get; set; }
        /// <summary>
        /// Three separate ordering values are kept here; the interface itself sets no priority
        /// among them.
        /// </summary>
        int PaySpecificOrder { get; set; }
        int BillTypePayOrder { get; set; }
        int PayOrder { get; set; }
        PaymentApplicationRule PaymentApplicationRule { get; set; }
        bool PayDepositFirst { get; set; }
        Result PayDebit(IBillingCredit credit, decimal applyAmount);
        /// <summary>
        /// EvaluatePaidStatus takes no argument, while SetDebitStatus is given the paid state
        /// directly.
        /// </summary>
        Result EvaluatePaidStatus();
        Result SetDebitStatus(bool isPaid);
        IBillingTransaction CreatePaymentTransaction();
    }
}
