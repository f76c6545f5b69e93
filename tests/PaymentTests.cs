/*
 * Applies a payment to the debits of an account seeded for each test and checks the debt payments,
 * paid flags and balance that result. Every seeding helper writes database rows and, for line
 * items and unbilled charges, also appends a matching debit row to the shared _debits list. Pay
 * refreshes the owed amount of each row in that list from the account transactions and hands the
 * loaded, sorted and filtered debits to PaymentService.ApplyCreditToDebits. Because _debits holds
 * every row added so far, a test that seeds a fresh account must clear it first, or the earlier
 * account's debits would be paid too.
 */
using System;
using System.Collections.Generic;
using Welririx.Billing.BillingCommon;
using Welririx.Billing.Debits;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Xunit;

namespace Welririx.Billing.Tests
{
    /// <summary>
    /// Applying a payment to the debits of a seeded account: each test seeds its charges (as rows
    /// of the tables and as the debit rows DebitService loads), sorts and filters them for the
    /// bill type and applies the payment with PaymentService.ApplyCreditToDebits.
    /// </summary>
    public class PaymentTests
    {
        /// <summary>
        /// Debit rows in the column order Seed.Debits takes; column 1 holds the line item key (1
        /// when there is none), column 4 the debit's own key and column 12 the amount still owed,
        /// which Pay overwrites.
        /// </summary>
        private readonly List<object[]> _debits = new List<object[]>();

        /// <summary>
        /// The account number is always 'PAY'; arranged sets ArrangedFlag ("Y" marks the account as
        /// arranged).
        /// </summary>
        private static int Account(string arranged = "N")
        {
            return Db.Key("INSERT INTO Billing.Account (AccountNumber, ArrangedFlag) VALUES ('PAY', @p0) RETURNING AccountKey", arranged);
        }

        /// <summary>A bill type with its discount or penalty kind (null: neither) and variance.</summary>
        private static int BillType(int? discountPenaltyType = null, decimal variance = 0)
        {
            // Each bill type gets its own line item setup, which serves as its discount or penalty
            // line item setup.
            int setup = Db.Key("INSERT INTO Billing.LineItemSetup (LineItem, TypeIndicator) VALUES ('DISCPEN', 1) RETURNING LineItemSetupKey");
            // The cast to object boxes a null int? as null, so ?? can store DBNull and leave the
            // column NULL.
            return Db.Key("INSERT INTO Billing.BillType (BillType, DiscPenType, DiscPenVariance, DiscPenLineItemSetupKey) VALUES ('PAY', @p0, @p1, @p2) RETURNING BillTypeKey",
                (object)discountPenaltyType ?? DBNull.Value, variance, setup);
        }

        /// <summary>A bill due today; discountPenalty names its discount or penalty date and amount columns.</summary>
        private static int Bill(int account, int billType, string discountPenalty = null, DateTime date = default(DateTime), decimal amount = 0)
        {
            // discountPenalty is placed verbatim into the column list and must name exactly two
            // columns, since @p3 and @p4 fill them, as in "DiscExpDate, DiscExpAmt".
            return discountPenalty == null
                ? Db.Key("INSERT INTO Billing.Bill (AccountKey, BillTypeKey, DueDate) VALUES (@p0, @p1, @p2) RETURNING BillKey", account, billType, DateTime.Today)
                : Db.Key("INSERT INTO Billing.Bill (AccountKey, BillTypeKey, DueDate, " + discountPenalty + ") VALUES (@p0, @p1, @p2, @p3, @p4) RETURNING BillKey",
                    account, billType, DateTime.Today, date, amount);
        }

        /// <summary>A billed line item with its charge (a one-off charge when given); its debit row is added.</summary>
        private int LineItem(int account, int bill, int billType, decimal amount, TransactionDesignator designator = TransactionDesignator.Charge, string pending = "N",
            int penaltyKey = 1, int oneoffCharge = 1)
        {
            // PendType takes pending as given; "D" is the value the held-line-item test uses.
            int lineItem = Db.Key("INSERT INTO Billing.LineItem (BillKey, LineItemAmt, PendType) VALUES (@p0, @p1, @p2) RETURNING LineItemKey", bill, amount, pending);
            // The transaction is dated yesterday and points at oneoffCharge, which defaults to 1
            // when the line item stands alone.
            TestDatabase.Scalar("INSERT INTO Billing.AcctTran (AccountKey, LineItemKey, OneoffChargeKey, TranAmt, TranDate, TransactionDesignator, TransactionType) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 1)",
                account, lineItem, oneoffCharge, amount, Seed.Yesterday, (int)designator);
            // Both key columns 1 and 4 carry the line item key, and the owed amount starts at the
            // full charge until Pay recomputes it.
            _debits.Add(new object[] { null, lineItem, penaltyKey, account, lineItem, billType, (int)designator, null, bill, null, pending, amount, amount, "N" });
            return lineItem;
        }

        /// <summary>An unbilled one-off charge or adjustment (the table) with its transaction; its debit row is added.</summary>
        private int Unbilled(string table, int account, decimal amount)
        {
            // The key column is named from the table, so table must be "Adjustment" or
            // "OneoffCharge", whose keys are AdjustmentKey and OneoffChargeKey.
            int key = Db.Key("INSERT INTO Billing." + table + " (AccountKey, Amount) VALUES (@p0, @p1) RETURNING " + table + "Key", account, amount);
            var designator = table == "Adjustment" ? TransactionDesignator.Adjustment : TransactionDesignator.Charge;
            TestDatabase.Scalar("INSERT INTO Billing.AcctTran (AccountKey, " + table + "Key, TranAmt, TranDate, TransactionDesignator, TransactionType) VALUES (@p0, @p1, @p2, @p3, @p4, 1)",
                account, key, amount, Seed.Yesterday, (int)designator);
            // Line item and bill are both 1 here, which is how Pay and DebtPayments tell an
            // unbilled debit from a billed one; "3" marks an adjustment and "1" a charge.
            _debits.Add(new object[] { table == "Adjustment" ? "3" : "1", 1, 1, account, key, 1, (int)designator, null, 1, null, null, amount, amount, "N" });
            return key;
        }

        /// <summary>
        /// Receives a payment and applies it, under the culture given, to the debits seeded, sorted
        /// and filtered for the bill type.
        /// </summary>
        private Result Pay(int account, decimal amount, int billTypeKey, List<int> appliedBillTypes, out int payKey, string method = "Check", string culture = "en-US")
        {
            // The payment is received today; method defaults to "Check", and only "Cash" gets
            // rounded under a rounding culture.
            payKey = Db.Key("INSERT INTO Billing.Payment (AccountKey, Amount, ReceivedDttm, Method) VALUES (@p0, @p1, @p2, @p3) RETURNING PayKey", account, amount, DateTime.Today, method);
            var payment = ServerApplication.NewComponent<IPayment>();
            payment.PaymentKey = payKey;
            payment.LoadByKey().Assert();
            var billType = ServerApplication.NewComponent<IBillType>();
            billType.BillTypeKey = billTypeKey;
            billType.LoadByKey().Assert();

            // The debit rows as the database has them now: what is owed on each line item or charge.
            foreach (var row in _debits)
                row[12] = TestDatabase.Scalar("SELECT SUM(TranAmt) FROM Billing.AcctTran WHERE "
                    + ((int)row[1] > 1 ? "LineItemKey" : Equals(row[0], "3") ? "AdjustmentKey" : "OneoffChargeKey") + " = @p0", (int)row[1] > 1 ? row[1] : row[4]);
            // Sorting follows the bill type's pay order, and filtering then applies its payment
            // rules to the sorted debits.
            var loaded = DebitService.LoadDebits(Seed.Debits(_debits.ToArray()));
            var debits = DebitService.FilterPaymentRulesByBillType(billType, DebitService.SortUnpaidDebitsPerBillTypePayOrder(billType, loaded));

            // Seeding starts the test database under its default culture, so the payment's is set last.
            TestDatabase.Start(culture);
            // ApplyCreditToDebits adds the keys of the bill types it paid to appliedBillTypes,
            // which the first test checks.
            return PaymentService.ApplyCreditToDebits(new PaymentCredit(payment), debits, appliedBillTypes);
        }

        /// <summary>The debt payments of a payment in order, as L(ine item), A(djustment) or C(harge) key = amount.</summary>
        private static string DebtPayments(int payKey)
        {
            // The transactions are listed in TranNo order, for example "L12=-100.00 A7=-20.00"; a
            // key greater than 1 picks the prefix, since 1 stands for no such item in these seeds.
            return (string)TestDatabase.Scalar("SELECT string_agg(CASE WHEN LineItemKey > 1 THEN 'L' || LineItemKey WHEN AdjustmentKey > 1 THEN 'A' || AdjustmentKey ELSE 'C' || OneoffChargeKey END || '=' || TranAmt::numeric(18,2), ' ' ORDER BY TranNo)"
                + " FROM Billing.AcctTran WHERE PayKey = @p0 AND TransactionType = 9", payKey);
        }

        private static decimal Balance(IAccessUser user, int account)
        {
            // Returns the account's total balance as AccountBalance computes it for the user.
            return new AccountBalance(user).GetAccountTotalBalance(account, 1);
        }

        [Fact]
        public void PaymentPaysTheDebitsInOrderSkipsAHeldLineItemAndStopsWhenSpent()
        {
            // A payment of 140 meets a held line item of 50, a service line item of 100, a late
            // fee of 10, an adjustment of 20 and an unbilled charge of 30.
            var user = TestDatabase.Start();
            int account = Account(), billType = BillType(), bill = Bill(account, billType);
            // PendType "D" plus a pending-state row with a dispute key keeps this line item from
            // being paid.
            int disputed = LineItem(account, bill, billType, 50m, pending: "D");
            TestDatabase.Scalar("INSERT INTO Billing.LineItemPendingStates (LineItemKey, DisputeKey, AddedDateTime) VALUES (@p0, 2, @p1)", disputed, Seed.Yesterday);
            int billedCharge = Db.Key("INSERT INTO Billing.OneoffCharge (AccountKey, Amount) VALUES (@p0, 100) RETURNING OneoffChargeKey", account);
            // The service line item is tied to a billed one-off charge, so paying it should mark
            // that charge fully paid.
            int service = LineItem(account, bill, billType, 100m, oneoffCharge: billedCharge);
            // A late fee (PE debit) whose dispute was released: the newest pending state holds nothing.
            int lateFee = LineItem(account, bill, billType, 10m, TransactionDesignator.LateFee, penaltyKey: Db.Key("INSERT INTO Billing.Penalty DEFAULT VALUES RETURNING PenaltyKey"));
            TestDatabase.Scalar("INSERT INTO Billing.LineItemPendingStates (LineItemKey, DisputeKey, AddedDateTime) VALUES (@p0, 2, @p1)", lateFee, Seed.Yesterday);
            TestDatabase.Scalar("INSERT INTO Billing.LineItemPendingStates (LineItemKey, AddedDateTime) VALUES (@p0, @p1)", lateFee, DateTime.Today);
            int adjustment = Unbilled("Adjustment", account, 20m), charge = Unbilled("OneoffCharge", account, 30m);
            // Before payment, each unbilled debit owes its full amount.
            Assert.Equal(new[] { 20m, 30m }, new[] { new UnbilledAdjustment { DebitKey = adjustment }.GetUnpaidBalance(), new UnbilledOneOffCharge { DebitKey = charge }.GetUnpaidBalance() });

            var applied = new List<int>();
            int payKey;
            // Tracing 140 in pay order: the held 50 is skipped, 100 pays the service (40 left), 10
            // the late fee (30), 20 the adjustment (10), and the last 10 goes to the charge of 30.
            var result = Pay(account, 140m, billType, applied, out payKey);

            Assert.True(result.IsSuccess, result.ToString());
            Assert.Contains("(" + disputed + ") held by Dispute", result.Description);
            Assert.Equal("L" + service + "=-100.00 L" + lateFee + "=-10.00 A" + adjustment + "=-20.00 C" + charge + "=-10.00", DebtPayments(payKey));
            // The line items, in key order, are the held one (unpaid), the service and the late
            // fee (both paid).
            Assert.Equal("NYY", Db.Value("SELECT string_agg(PaidStat, '' ORDER BY LineItemKey) FROM Billing.LineItem WHERE BillKey = @p0", bill));
            // The charge keeps 20 unpaid, so its FullyPaidStat stays N.
            Assert.Equal("YYN", Db.Value("SELECT o.FullyPaidStat || a.FullyPaidStat || c.FullyPaidStat FROM Billing.OneoffCharge o, Billing.Adjustment a, Billing.OneoffCharge c"
                + " WHERE o.OneoffChargeKey = @p0 AND a.AdjustmentKey = @p1 AND c.OneoffChargeKey = @p2", billedCharge, adjustment, charge));
            // The bill type is reported once, although several of its debits were paid.
            Assert.Equal(new[] { billType }, applied);
            // 20 is the 30 charge less the 10 paid on it.
            Assert.Equal(20m, Balance(user, account));
        }

        [Fact]
        public void EarlyPaymentGetsTheBillsDiscountOnceAndLatePaymentPaysTheDeferredPenaltyFirst()
        {
            // The discount expires in five days, so a payment today counts as early.
            var user = TestDatabase.Start();
            // Discount 5 with variance 1: a payment of 95 covers the 100 owed.
            int account = Account(), billType = BillType(1, 1m);
            int bill = Bill(account, billType, "DiscExpDate, DiscExpAmt", DateTime.Today.AddDays(5), 5m);
            LineItem(account, bill, billType, 60m);
            LineItem(account, bill, billType, 40m);
            int payKey;
            Assert.True(Pay(account, 95m, billType, new List<int>(), out payKey).IsSuccess);

            // One discount for the bill, though both its line items were paid.
            int discount = Db.Key("SELECT max(OneoffChargeKey) FROM Billing.OneoffCharge WHERE AccountKey = @p0 HAVING count(*) = 1", account);
            // The discount is a negative one-off charge, already fully paid and charged by TESTER,
            // the user TestDatabase.Start logs in as.
            Assert.Equal("-5.0000 Y TESTER", Db.Value("SELECT Amount || ' ' || FullyPaidStat || ' ' || ChargedBy FROM Billing.OneoffCharge WHERE OneoffChargeKey = @p0", discount));
            // The discount appears in the account activity exactly once.
            Assert.Equal("1", Db.Value("SELECT count(*) FROM Billing.AccountActivity WHERE AccountKey = @p0 AND OneoffChargeKey = @p1", account, discount));
            // DiscPenFlag set to Y records that the bill has had its discount.
            Assert.Equal("Y", Db.Value("SELECT DiscPenFlag FROM Billing.Bill WHERE BillKey = @p0", bill));
            Assert.Equal("YY", Db.Value("SELECT string_agg(PaidStat, '') FROM Billing.LineItem WHERE BillKey = @p0", bill));
            // 95 paid plus the 5 discount leaves nothing owed.
            Assert.Equal(0m, Balance(user, account));

            // Penalty 7 from yesterday on: a payment of 50 today pays it, then 43 of the line item.
            _debits.Clear();
            // _debits was cleared just before, so only this account's debits take part in the next
            // payment.
            account = Account();
            billType = BillType(2);
            // The deferred penalty date was yesterday, so a payment today is late.
            bill = Bill(account, billType, "DefPenDate, DefPenAmt", Seed.Yesterday, 7m);
            int lineItem = LineItem(account, bill, billType, 100m);
            Assert.True(Pay(account, 50m, billType, new List<int>(), out payKey).IsSuccess);

            // The penalty is the only one-off charge on this new account.
            int penalty = Db.Key("SELECT OneoffChargeKey FROM Billing.OneoffCharge WHERE AccountKey = @p0", account);
            Assert.Equal("C" + penalty + "=-7.00 L" + lineItem + "=-43.00", DebtPayments(payKey));
            Assert.Equal("7.0000 Y", Db.Value("SELECT Amount || ' ' || FullyPaidStat FROM Billing.OneoffCharge WHERE OneoffChargeKey = @p0", penalty));
            // 57 is the 100 owed less the 43 paid.
            Assert.Equal(57m, Balance(user, account));

            // The bill has had its penalty: a second late payment adds none.
            Assert.True(Pay(account, 57m, billType, new List<int>(), out payKey).IsSuccess);
            // The second payment pays only the line item, so no further penalty charge is raised
            // for the bill.
            Assert.Equal("L" + lineItem + "=-57.00", DebtPayments(payKey));
            Assert.Equal(0m, Balance(user, account));

            // Without a line item setup for them, bill types give neither a discount nor a penalty.
            foreach (var deferred in new[] { false, true })
            {
                _debits.Clear();
                account = Account();
                billType = BillType(deferred ? 2 : 1);
                // The bill type is pointed at line item setup 1 instead of its own.
                TestDatabase.Scalar("UPDATE Billing.BillType SET DiscPenLineItemSetupKey = 1 WHERE BillTypeKey = @p0", billType);
                bill = deferred ? Bill(account, billType, "DefPenDate, DefPenAmt", Seed.Yesterday, 5m) : Bill(account, billType, "DiscExpDate, DiscExpAmt", DateTime.Today.AddDays(5), 5m);
                lineItem = LineItem(account, bill, billType, 100m);
                Assert.True(Pay(account, 100m, billType, new List<int>(), out payKey).IsSuccess);
                Assert.Equal("L" + lineItem + "=-100.00", DebtPayments(payKey));
                // DiscPenFlag stays N, and the full 100 goes to the line item.
                Assert.Equal("N", Db.Value("SELECT DiscPenFlag FROM Billing.Bill WHERE BillKey = @p0", bill));
            }
        }

        [Fact]
        public void CashPaymentInNewZealandWritesOffTheCentsLeftOnTheLastDebit()
        {
            var user = TestDatabase.Start();
            // 10.03 is owed and a 10 cash payment is made, leaving 3 cents.
            int account = Account(), charge = Unbilled("OneoffCharge", account, 10.03m), payKey;

            Assert.True(Pay(account, 10m, 1, new List<int>(), out payKey, "Cash", "en-NZ").IsSuccess);

            // The payment pays 10, then a second debt payment of 0.03 clears the remainder; under
            // en-NZ, 0.03 of cash rounds to zero, as RoundingTests shows.
            Assert.Equal("C" + charge + "=-10.00 C" + charge + "=-0.03", DebtPayments(payKey));
            Assert.Equal("Y", Db.Value("SELECT FullyPaidStat FROM Billing.OneoffCharge WHERE OneoffChargeKey = @p0", charge));
            // The cents written off are recorded in PaymentRounding against the payment.
            Assert.Equal("0.0300 10", Db.Value("SELECT RoundingAmt || ' ' || TransactionDesignator FROM Billing.PaymentRounding WHERE PayKey = @p0", payKey));
            Assert.Equal(0m, Balance(user, account));
        }

        [Fact]
        public void PaymentOnAnArrangedAccountIsRecordedAgainstTheActiveArrangement()
        {
            TestDatabase.Start();
            // An arranged account ("Y") with a bill of its type.
            int account = Account("Y"), billType = BillType(), bill = Bill(account, billType);
            // This arrangement ended yesterday, so it is no longer active.
            TestDatabase.Scalar("INSERT INTO Billing.PaymentArrangement (AccountKey, BillTypeKey, StartDate, EndDate) VALUES (@p0, @p1, @p2, @p3)",
                account, billType, DateTime.Today.AddDays(-30), Seed.Yesterday);
            // This arrangement started yesterday and has no end date, so it is the active one the
            // payment must be recorded against.
            int arrangement = Db.Key("INSERT INTO Billing.PaymentArrangement (AccountKey, BillTypeKey, StartDate) VALUES (@p0, @p1, @p2) RETURNING PaymentArrangementKey",
                account, billType, Seed.Yesterday);
            LineItem(account, bill, billType, 80m);
            int payKey;

            Assert.True(Pay(account, 50m, billType, new List<int>(), out payKey).IsSuccess);

            // One arrangement transaction, against the open arrangement and the bill, for the full
            // 50, by the test user.
            Assert.Equal(arrangement + " " + bill + " -50.0000 TESTER", Db.Value("SELECT string_agg(PaymentArrangementKey || ' ' || BillKey || ' ' || TranAmt || ' ' || TranBy, ';')"
                + " FROM Billing.ArrangementTransaction WHERE PayKey = @p0", payKey));
        }
    }
}
