/*
 * Holds optional callbacks that the debit filters and distributions read through
 * PaymentService.Context.
 */
using System;

namespace Welririx.Billing.Debits
{
    public class PaymentContext
    {
        public Predicate<IDebit> OverridePaymentRuleFilter { get; set; }
        public Predicate<IDebit> OverridePendingStateFilter { get; set; }
        public Action<Distribution> OverrideDistribution { get; set; }
    }
}
