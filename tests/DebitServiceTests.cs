/*
 * Covers DebitService and DistributionService, in memory and inside PaymentService contexts. Rows
 * built by Seed.Debits go through LoadDebits, which picks a typed debit from each row's indicator
 * and line item and fills its properties from the columns. Distribution caps what a credit puts on
 * a debit, and the sort and filter methods narrow a debit list. A PaymentContext installed by
 * RunInContext can change a distribution or keep debits a filter would drop, and is cleared again
 * afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Billing.Debits;
using Welririx.Core;
using Welririx.Core.Business;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class DebitServiceTests
    {
        [Fact]
        public void LoadDebitsPicksTheTypedDebitForEachIndicatorAndMapsEveryColumn()
        {
            TestDatabase.Start();
            var due = new DateTime(2024, 3, 31);
            var added = new DateTime(2024, 3, 1, 9, 30, 0);
            // Rows with line item 1001 map to billed types, and rows with no line item or line
            // item 1 map to unbilled ones; fifteen rows give fourteen debits because the indicator
            // 9 row without a line item yields none.
            var debits = DebitService.LoadDebits(Seed.Debits(
                new object[] { "1", 1001, 1, 1005, 5000000000L, 1003, "10", "2", 1004, due, "R", 120.50m, 80.25m, "N", added, 2, 3, 4, "1", "Y" },
                new object[] { "9", 1001, 1002 },
                new object[] { "4", 1001, 1 },
                new object[] { "5", 1001, 1 },
                new object[] { "6", 1001, 1 },
                new object[] { "1" },
                new object[] { "2", 1 },
                new object[] { "3" },
                new object[] { "4" },
                new object[] { "5" },
                new object[] { "6" },
                new object[] { "7" },
                new object[] { "8" },
                // No unbilled debit type for this indicator: the row gives no debit. A billed row without a penalty key is a PR debit.
                new object[] { "9" },
                new object[] { "1", 1001 })).ToList();

            Assert.Equal(new[]
            {
                typeof(BilledServiceBasedPR), typeof(BilledServiceBasedPE), typeof(BilledUtilityDeposit), typeof(BilledUtilityDeposit), typeof(BilledCDRDeposit),
                typeof(UnbilledOneOffCharge), typeof(UnbilledOneOffCharge), typeof(UnbilledAdjustment), typeof(UnbilledDepositCharge),
                typeof(UnbilledDepositAdjustment), typeof(UnbilledCDRInitialDeposit), typeof(UnbilledCDRFee), typeof(UnbilledCDRFee), typeof(BilledServiceBasedPR)
            }, debits.Select(d => d.GetType()));
            // The indicator column is text, yet each debit reports it as a number, in the input
            // order of the rows.
            Assert.Equal(new[] { 1, 9, 4, 5, 6, 1, 2, 3, 4, 5, 6, 7, 8, 1 }, debits.Select(d => (int)d.TypeIndicator));

            var full = debits[0];
            // The full row shows each column's mapping: DesigType "10" gives Charge, BillingFamily
            // "2" gives OneOffCharge and LineItemPending "R" gives Arranged, while the DebitKey
            // past Int32 survives as a long.
            Assert.Equal(new object[] { 1005, 1, 5000000000L, 1003, TransactionDesignator.Charge, BillingFamily.OneOffCharge, 1004, due, 1001L, LineItemPendingStatus.Arranged },
                new object[] { full.AccountKey, full.PenaltyKey, full.DebitKey, full.BillTypeKey, full.Designator, full.BillingFamily, full.BillKey, full.BillDueDate, full.LineItemKey, full.PendingState });
            // PaidStatus "N" gives IsPaid false, PayAppRule "1" gives DoNotDistributePayment and
            // PayDepositFirst "Y" gives true.
            Assert.Equal(new object[] { 120.50m, 80.25m, false, added, 2, 3, 4, PaymentApplicationRule.DoNotDistributePayment, true },
                new object[] { full.AllocatedAmount, full.UnpaidAmount, full.IsPaid, full.AddDateTime, full.PaySpecificOrder, full.BillTypePayOrder, full.PayOrder, full.PaymentApplicationRule, full.PayDepositFirst });

            var empty = debits[5];
            // A row with only the indicator shows the defaults for NULL columns: keys of 1, the
            // misc designator, the general family, not pending, nothing unpaid and payment to any
            // outstanding charge.
            Assert.Equal(new object[] { 1, 1L, 1, TransactionDesignator.MiscDesignator, BillingFamily.General, LineItemPendingStatus.Not_Pending, 0m, PaymentApplicationRule.AnyOutstandingCharge, false },
                new object[] { empty.AccountKey, empty.LineItemKey, empty.BillTypeKey, empty.Designator, empty.BillingFamily, empty.PendingState, empty.UnpaidAmount, empty.PaymentApplicationRule, empty.IsPaid });
        }

        [Fact]
        public void DistributeCapsAtTheCreditAndRunsTheContextOverride()
        {
            TestDatabase.Start();
            var credit = new TransferCredit(0m, 1, TransactionType.TransferPayment, 1, 1, 1, "") { CreditAmount = 50m };
            var debit = new UnbilledOneOffCharge { UnpaidAmount = 80m };

            // The distribution takes the smaller of credit and unpaid amount: a credit of 50
            // against 80 unpaid gives 50, an explicit 30 gives 30, and a debit with nothing unpaid
            // gives null.
            IDistribution distribution = DistributionService.Distribute(credit, debit);
            Assert.Equal(50m, distribution.Amount);
            Assert.Equal(30m, DistributionService.Distribute(credit, debit, 30m).Amount);
            Assert.Null(DistributionService.Distribute(credit, new UnbilledOneOffCharge { UnpaidAmount = 0m }));

            var seen = new List<Distribution>();
            // Inside the context the override sees every result, including the null from a credit
            // with no amount set, and can change the amount of any distribution it receives.
            PaymentService.RunInContext(new PaymentContext { OverrideDistribution = d => { seen.Add(d); if (d != null) d.Amount = 10m; } }, () =>
            {
                distribution = DistributionService.Distribute(credit, debit);
                DistributionService.Distribute(new TransferCredit(0m, 1, TransactionType.TransferPayment, 1, 1, 1, ""), debit);
            });
            Assert.Equal(10m, distribution.Amount);
            Assert.Equal(new[] { (Distribution)distribution, null }, seen);
            Assert.Null(PaymentService.Context);

            // An exception from the action comes out as a ResultException, and the context is
            // still cleared afterward.
            Assert.Throws<ResultException>(() => PaymentService.RunInContext(new PaymentContext(), () => { throw new InvalidOperationException(); }));
            Assert.Null(PaymentService.Context);
        }

        [Fact]
        public void DebitsAreOrderedByBillTypePayOrderAndFilteredByRuleBillPendingStateAndDepositFirst()
        {
            TestDatabase.Start();
            var billType = ServerApplication.NewComponent<IBillType>();
            billType.BillTypeKey = 1003;
            var anyBill = ServerApplication.NewComponent<IBillType>();
            anyBill.BillTypeKey = 1;
            var a = new UnbilledOneOffCharge { BillTypeKey = 1, BillKey = 2001, PendingState = LineItemPendingStatus.Not_Pending };
            var b = new UnbilledOneOffCharge { BillTypeKey = 1005, BillTypePayOrder = 2, PendingState = LineItemPendingStatus.Arranged };
            var c = new UnbilledOneOffCharge { BillTypeKey = 1003, BillKey = 2001, PendingState = LineItemPendingStatus.Bill, Designator = TransactionDesignator.Deposits, PayDepositFirst = true };
            var d = new UnbilledOneOffCharge { BillTypeKey = 1004, BillTypePayOrder = 1, PendingState = LineItemPendingStatus.Non_Pending, PaymentApplicationRule = PaymentApplicationRule.DoNotDistributePayment };
            var e = new UnbilledOneOffCharge { BillTypeKey = 0, PendingState = LineItemPendingStatus.Collections, Designator = TransactionDesignator.Deposits, PayDepositFirst = true };
            var f = new UnbilledOneOffCharge { BillTypeKey = 1003, PendingState = LineItemPendingStatus.Not_Pending, PaymentApplicationRule = PaymentApplicationRule.DoNotDistributePayment, Designator = TransactionDesignator.Deposits };
            var debits = new IBillingDebit[] { a, b, c, d, e, f };

            // Debits of the bill type's own key 1003 lead, then d and b by pay order 1 and 2, then
            // a; e, with bill type key 0, is dropped, while bill type 1 returns the list
            // unchanged.
            Assert.Equal(new IBillingDebit[] { c, f, d, b, a }, DebitService.SortUnpaidDebitsPerBillTypePayOrder(billType, debits));
            Assert.Equal(debits, DebitService.SortUnpaidDebitsPerBillTypePayOrder(anyBill, debits));
            // d and f, both set to DoNotDistributePayment, are dropped.
            Assert.Equal(new IBillingDebit[] { a, b, c, e }, DebitService.FilterPaymentRulesByBillType(billType, debits));
            Assert.Equal(new IBillingDebit[] { a, c }, DebitService.FilterDebitsForBill(2001, debits));
            // Arranged, Bill and Collections count as pending; Not_Pending and Non_Pending do not,
            // and the next filter keeps those two plus Arranged.
            Assert.Equal(new IBillingDebit[] { b, c, e }, DebitService.FilterPendingDebits(debits));
            Assert.Equal(new IBillingDebit[] { a, b, d, f }, DebitService.FilterNonPendingAndArrangedDebits(debits));
            // Only debits flagged to pay deposits first are kept; under bill type 1003 the debit
            // e, of bill type 0, is left out, while under bill type 1 both c and e stay.
            Assert.Equal(new IBillingDebit[] { c }, DebitService.FilterPayDepositsFirstDebits(billType, debits));
            Assert.Equal(new IBillingDebit[] { c, e }, DebitService.FilterPayDepositsFirstDebits(anyBill, debits));

            List<IBillingDebit> byRule = null, byPendingState = null;
            // An override returning true keeps a debit the filter would drop, in input order: f
            // rejoins the rule filter and c the pending-state filter, while d stays out of the
            // rule filter.
            PaymentService.RunInContext(new PaymentContext { OverridePaymentRuleFilter = x => x == f, OverridePendingStateFilter = x => x == c }, () =>
            {
                byRule = DebitService.FilterPaymentRulesByBillType(billType, debits).ToList();
                byPendingState = DebitService.FilterNonPendingAndArrangedDebits(debits).ToList();
            });
            Assert.Equal(new IBillingDebit[] { a, b, c, e, f }, byRule);
            Assert.Equal(new IBillingDebit[] { a, b, c, d, f }, byPendingState);

            // A bill type paying only its own debits when the whole amount is due drops every other bill type.
            ((Component)billType)["PayAppRule"] = (int)PaymentApplicationRule.TotalPaymentDue;
            // f shares the bill type but is still dropped for its own DoNotDistributePayment rule.
            Assert.Equal(new IBillingDebit[] { c }, DebitService.FilterPaymentRulesByBillType(billType, debits));
        }
    }
}
