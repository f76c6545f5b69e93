/*
 * Declares a credit to spread over debits: its user, account, key, date and form, a settable
 * amount and pending state, and a call that creates its apply transaction.
 */
using System;
using Welririx.Core.AccessControl;

namespace Welririx.Billing.Debits
{
    /// <summary>
    /// A credit to distribute over debits.
    /// </summary>
    public interface ICredit
    {
        IAccessUser User { get; }
        int CreditKey { get; }
        decimal CreditAmount { get; set; }
        IAccount Account { get; }
        DateTime CreditDate { get; }
        string CreditForm { get; }
        PaymentPendingState CreditPendingType { get; set; }
        IBillingTransaction CreateApplyTransaction();
    }
}
