/*
 * Seeds one billing account per test class and checks the AccountBalance totals, data sets and SQL
 * query builders against amounts that follow from that seed. The BalanceAccount fixture is built
 * once through xUnit's IClassFixture and shared by every test in the class. Most seeded amounts
 * differ from one another, so each asserted figure shows which transactions a method counts. For
 * example, the deposit charges 50, 30, 15 and 8 give the demand of 103.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Xunit;

namespace Welririx.Billing.Tests
{
    /// <summary>
    /// One account with a past bill (due 2020) and a current bill (due 2099) of one bill type,
    /// charges, a late fee, an adjustment, a payment, an overpayment, unbilled charges, deposits
    /// with interest, a line item in collections, and a budget billing plan.
    /// </summary>
    public class BalanceAccount
    {
        /// <summary>
        /// Keys the tests pass back into AccountBalance or compare against rows it returns.
        /// </summary>
        public readonly int Account, BillType, PastBill, CurrentBill, Plan, PendingState;
        public readonly long Charge, Current, Pending, NonProperty, Deposit, CurrentDeposit;

        public BalanceAccount()
        {
            TestDatabase.Start();
            // The 2020 dates are before any run and the 2099 dates are after it, so one bill is
            // past due and the other is current when the tests pass DateTime.Now.
            DateTime past = new DateTime(2020, 1, 10), future = new DateTime(2099, 1, 10);
            Account = Db.Insert("BILLING.ACCOUNT", "ACCOUNTKEY", "ACCOUNTNUMBER", "BAL-1");
            BillType = Db.Insert("BILLING.BILLTYPE", "BILLTYPEKEY", "BILLTYPE, BILLINGFAMILY, EFFDATE", "BAL", 1, new DateTime(2000, 1, 1));
            // The two flag columns are what tell the setups apart: PROPERTYBASEDFLAG is Y only for
            // the SEWER setup, and DELINQUENCYEXEMPTFLAG is Y only for exemptSetup.
            const string setupColumns = "LINEITEM, BILLINGFAMILY, PROPERTYBASEDFLAG, DELINQUENCYEXEMPTFLAG";
            int setup = Db.Insert("BILLING.LINEITEMSETUP", "LINEITEMSETUPKEY", setupColumns, "WATER", 1, "N", "N");
            int nonPropertySetup = Db.Insert("BILLING.LINEITEMSETUP", "LINEITEMSETUPKEY", setupColumns, "SEWER", 1, "Y", "N");
            int exemptSetup = Db.Insert("BILLING.LINEITEMSETUP", "LINEITEMSETUPKEY", setupColumns, "DEPOSIT", 1, "N", "Y");
            // Same name and flags as exemptSetup except DELINQUENCYEXEMPTFLAG is N; this setup
            // also adds the UtilityDeposit type indicator.
            int depositSetup = Db.Insert("BILLING.LINEITEMSETUP", "LINEITEMSETUPKEY", setupColumns + ", TYPEINDICATOR", "DEPOSIT", 1, "N", "N",
                (int)LineItemSetupTypeIndicator.UtilityDeposit);
            // Only the WATER setup is linked to the bill type.
            TestDatabase.Scalar("INSERT INTO BILLING.BILLTYPELINEITEMSETUP (BILLTYPEKEY, LINEITEMSETUPKEY) VALUES (@p0, @p1)", BillType, setup);

            const string billColumns = "ACCOUNTKEY, BILLTYPEKEY, DUEDATE, DELINQUENTDATE, BILLAMT, PREVIOUSBILLKEY";
            // BILLAMT 150 of this past bill is the figure GetPriorBillAmount returns. The current
            // bill names PastBill as its previous bill.
            PastBill = Db.Insert("BILLING.BILL", "BILLKEY", billColumns, Account, BillType, past, past, 150m, 1);
            CurrentBill = Db.Insert("BILLING.BILL", "BILLKEY", billColumns, Account, BillType, future, future, 80m, PastBill);
            Func<int, int, string, long> lineItem = (bill, lineSetup, pending) =>
                Db.Insert("BILLING.LINEITEM", "LINEITEMKEY", "BILLKEY, LINEITEMSETUPKEY, PENDTYPE", bill, lineSetup, pending);
            Charge = lineItem(PastBill, setup, "N");
            Current = lineItem(CurrentBill, setup, "N");
            // Pend type C marks Pending, and below pendingDeposit, apart from the N items; both
            // sit on the past bill.
            Pending = lineItem(PastBill, setup, "C");
            NonProperty = lineItem(CurrentBill, nonPropertySetup, "N");
            Deposit = lineItem(PastBill, depositSetup, "N");
            CurrentDeposit = lineItem(CurrentBill, depositSetup, "N");
            long pendingDeposit = lineItem(PastBill, exemptSetup, "C");

            const string payColumns = "ACCOUNTKEY, BILLTYPE, STATUS";
            int payment = Db.Insert("BILLING.PAYMENT", "PAYKEY", payColumns, Account, BillType, "APPL");
            // Status OVER with BILLTYPE 1 instead of the seeded bill type key; the -30 linked to
            // it is the overpayment balance.
            int overPayment = Db.Insert("BILLING.PAYMENT", "PAYKEY", payColumns, Account, 1, "OVER");
            int oneOff = Db.Insert("BILLING.ONEOFFCHARGE", "ONEOFFCHARGEKEY", "LINEITEMSETUPKEY", setup);
            // The fee type key reuses the account key's value, and the FEETYPELINEITEMSETUP row
            // below is matched on that same value.
            int fee = Db.Insert("CDR.APFEE", "APFEEKEY", "APFEETYPEKEY, CDRPRODFAMILY, STAT", Account, "CDR", "U");
            TestDatabase.Scalar("INSERT INTO CDR.FEETYPELINEITEMSETUP (CDRPRODFAMILY, FEETYPEKEY, LINEITEMSETUPKEY) VALUES ('CDR', @p0, @p1)", Account, setup);

            var tranDate = new DateTime(2020, 1, 1);
            Action<long, int, int, decimal, int, int, int> acctTran = (line, designator, type, amount, pay, oneOffCharge, appFee) =>
                Db.Insert("BILLING.ACCTTRAN", "TRANNO", "ACCOUNTKEY, LINEITEMKEY, TRANSACTIONDESIGNATOR, TRANSACTIONTYPE, TRANAMT, PAYKEY, ONEOFFCHARGEKEY, APPFEEKEY, TRANDATE",
                    Account, line, designator, type, amount, pay, oneOffCharge, appFee, tranDate);
            // Charge nets 100 + 5 - 10 - 20 = 75, the figure asserted for its unpaid, delinquent
            // and past-due balances. The 5 under designator 8 is the penalty balance and the -10
            // of type 6 is the adjustment balance.
            acctTran(Charge, 10, 1, 100m, 1, 1, 1);
            acctTran(Charge, 8, 1, 5m, 1, 1, 1);
            acctTran(Charge, 1, 6, -10m, 1, 1, 1);
            acctTran(Charge, 10, 9, -20m, payment, 1, 1);
            // Current's 60 plus NonProperty's 9 make the current balance of 69.
            acctTran(Current, 10, 1, 60m, 1, 1, 1);
            // Pending's 40 added to Charge's 75 gives the past bill's unpaid 115.
            acctTran(Pending, 10, 1, 40m, 1, 1, 1);
            acctTran(NonProperty, 10, 1, 9m, 1, 1, 1);
            // The four rows on line item key 1 net 25 - 30 + 12 + 7 = 14, the unbilled balance.
            // The 12 is tied to the one-off charge and the 7 to the application fee, which the
            // transfer checks read back.
            acctTran(1, 10, 1, 25m, 1, 1, 1);
            acctTran(1, 6, 2, -30m, overPayment, 1, 1);
            acctTran(1, 10, 1, 12m, 1, oneOff, 1);
            acctTran(1, 10, 1, 7m, 1, 1, fee);

            // Creates a deposit charge with the given FULLYPAIDSTAT, so the two deposit payments
            // can differ by it.
            Func<string, int> depositCharge = paid => Db.Insert("BILLING.DEPOSITCHARGE", "DEPOSITCHARGEKEY", "LINEITEMSETUPKEY, FULLYPAIDSTAT", setup, paid);
            Action<long, int, int, decimal, int, int> depTran = (line, designator, type, amount, pay, charge) =>
                Db.Insert("BILLING.DEPTRAN", "DEPTRANNO", "ACCOUNTKEY, LINEITEMKEY, TRANSACTIONDESIGNATOR, TRANSACTIONTYPE, TRANAMT, PAYKEY, DEPOSITCHARGEKEY, TRANDTTM",
                    Account, line, designator, type, amount, pay, charge, tranDate);
            // Designator 3 type 8 rows are charges (50 + 30 + 15 + 8 = 103 demand). Type 10 rows
            // are payments (-20 - 5 = -25 paid). Designator 2 rows are interest (3 + 1 = 4).
            // Deposit alone nets 50 - 20 + 3 = 33.
            depTran(Deposit, 3, 8, 50m, 1, 1);
            depTran(Deposit, 3, 10, -20m, payment, depositCharge("N"));
            depTran(CurrentDeposit, 3, 8, 30m, 1, 1);
            depTran(Deposit, 2, 1, 3m, 1, 1);
            depTran(CurrentDeposit, 2, 1, 1m, 1, 1);
            depTran(1, 3, 8, 15m, 1, 1);
            depTran(pendingDeposit, 3, 8, 8m, 1, 1);
            depTran(1, 3, 10, -5m, payment, depositCharge("Y"));

            // Collections key 500 is the value GetPendingStatesBalanceForLineItems matches, while
            // 501 gives 0.
            PendingState = Db.Insert("BILLING.LINEITEMPENDINGSTATES", "LINEITEMPENDINGSTATESKEY", "LINEITEMKEY, COLLECTIONSKEY", Pending, 500);
            // Milestone code M1 comes back in the delinquent qualifying account row.
            int milestone = Db.Insert("BILLING.DELINQUENCYMILESTONE", "MILESTONEKEY", "CODE", "M1");
            Db.Insert("BILLING.ACCOUNTDELINQUENCY", "ACCOUNTDELINQUENCYKEY", "ACCOUNTKEY, BILLTYPEKEY, MILESTONEKEY", Account, BillType, milestone);

            // The budget bill's period end of 2020-06-01 puts it inside a 2020–2021 plan window
            // but not a 2021–2022 one.
            Plan = Db.Insert("BILLING.BUDGETBILLINGPLAN", "BUDGETBILLINGPLANKEY", "ACCOUNTKEY, BILLTYPEKEY, STATUS", Account, BillType, "A");
            int settlement = Db.Insert("BILLING.SETTLEMENT", "SETTLEMENTKEY", "BUDGETBILLINGPLANKEY", Plan);
            int budgetBill = Db.Insert("BILLING.BILL", "BILLKEY", "ACCOUNTKEY, BUDGETBILLINGPLANKEY, SETTLEMENTKEY, BILLPERTODATE", Account, Plan, settlement, new DateTime(2020, 6, 1));
            const string budgetColumns = "BILLKEY, ACTUALAMT, LINEITEMAMT, BUDGETEDAMOUNTFLAG, VARIANTFLAG";
            // Budgeted line: actual 70 against 50 budgeted. The variant line has actual 10 against
            // 0, so the variance is (70 - 50) + (10 - 0) = 30. The scheduled settlement of 5 then
            // leaves a variance balance of 25.
            Db.Insert("BILLING.LINEITEM", "LINEITEMKEY", budgetColumns, budgetBill, 70m, 50m, "Y", "N");
            int variant = Db.Insert("BILLING.LINEITEM", "LINEITEMKEY", budgetColumns, budgetBill, 10m, 0m, "N", "Y");
            Db.Insert("BILLING.SETTLEMENTSCHEDULE", "SETTLEMENTSCHEDULEKEY", "SETTLEMENTKEY, SETTLEMENTLINEITEMKEY, SETTLEMENTAMOUNT", settlement, variant, 5m);
        }
    }

    public class AccountBalanceTests : IClassFixture<BalanceAccount>
    {
        private readonly BalanceAccount _seed;
        private readonly int _account;
        private readonly AccountBalance _balance;

        public AccountBalanceTests(BalanceAccount seed)
        {
            _seed = seed;
            _account = seed.Account;
            _balance = new AccountBalance(TestDatabase.Start());
        }

        /// <summary>
        /// Loads a line item component by key for the AccountBalance methods that take an ILineItem
        /// instead of a key.
        /// </summary>
        private static ILineItem LineItem(long key)
        {
            var lineItem = ServerApplication.NewComponent<ILineItem>();
            lineItem.LineItemKey = key;
            lineItem.LoadByKey().Assert();
            return lineItem;
        }

        [Fact]
        public void DepositBalances()
        {
            Assert.Equal(103m, _balance.GetDepositDemand(_account));
            Assert.Equal(-25m, _balance.GetPaidDeposit(_account));
            // 70 is 50 + 30 + 15 - 20 - 5. Passing true adds the 8 charged on pendingDeposit,
            // giving 78.
            Assert.Equal(70m, _balance.GetUnpaidDepositAmount(_account));
            Assert.Equal(78m, _balance.GetUnpaidDepositAmount(_account, true));
            Assert.Equal(4m, _balance.GetInterestBalance(_account));
            // Only the deposit rows on line item key 1 count: 15 - 5 = 10.
            Assert.Equal(10m, _balance.GetUnbilledDepositBalance(_account));
            // A query with @TranDate right after one without it (the flag once stuck).
            Assert.Equal(38m, _balance.GetPastDueUnpaidDepositBalance(_account));
            Assert.Equal(30m, _balance.GetCurrentPaidDepositBalance(_account));
            Assert.Equal(4m, _balance.GetDepositInterestBalance(_account));
            Assert.Equal(3m, _balance.GetPastDueDepositInterestBalance(_account));
            Assert.Equal(1m, _balance.GetCDepositInterestBalance(_account));
            Assert.Equal(30m, _balance.GetPastDueDepositBalance(_account));
            // 33 for Deposit plus 30 + 1 for CurrentDeposit.
            Assert.Equal(64m, _balance.GetUnpaidDepositAmountForLineItem(new List<long> { _seed.Deposit, _seed.CurrentDeposit }));
            Assert.Equal(33m, _balance.GetUnpaidLineItemBalance(LineItem(_seed.Deposit)));

            // With true, both unapplied deposit payments come back, marked billed (Y) for the one
            // on Deposit and N for the one on key 1. Without it, only the payment whose deposit
            // charge is fully paid is listed.
            var unapplied = Db.Select(_balance.FetchAccountUnappliedDepositsQuery(_account, true));
            Assert.Equal(new object[] { -20m, "Y", -5m, "N" }, unapplied.Rows.Cast<DataRow>().SelectMany(r => new[] { r["TRANAMT"], r["ISBILLED"] }));
            var fullyPaid = Db.Select(_balance.FetchAccountUnappliedDepositsQuery(_account));
            Assert.Equal(new object[] { -5m }, fullyPaid.Rows.Cast<DataRow>().Select(r => r["TRANAMT"]));
        }

        [Fact]
        public void AccountBalancesAndTheirDataSets()
        {
            Assert.Equal(14m, _balance.GetUnbilledBalance(_account));
            Assert.Equal(69m, _balance.GetCurrentBalance(_account, _seed.BillType));
            Assert.Equal(174m, _balance.GetAccountTotalBalance(_account, _seed.BillType));
            Assert.Equal(150m, _balance.GetPriorBillAmount(_account, _seed.BillType, null, null));
            Assert.Equal(24m, _balance.GetAgingBlockCurrentBalance(_account));
            Assert.Equal(115m, _balance.GetUnpaidBillBalance(_seed.PastBill));
            Assert.Equal(5m, _balance.GetPenaltyBalance(_account, _seed.BillType, true));
            Assert.Equal(-10m, _balance.GetAdjustmentBalance(_account, _seed.BillType, true, true));
            Assert.Equal(-30m, _balance.GetOverPaymentBalance(_account, _seed.BillType));
            // 75 is Charge alone; Pending's 40 is not counted here, though the unpaid bill balance
            // includes it.
            Assert.Equal(75m, _balance.GetDelinquentBalance(_account));
            Assert.Equal(75m, _balance.GetDelinquentBalance(_account, _seed.BillType));
            Assert.Equal(75m, _balance.GetPastDueBalance(_account));
            Assert.Equal(80m, _balance.GetPastDueBalance(_account, _seed.BillType, true));
            // Same 115 as the unpaid bill balance, reached through the two line item keys.
            Assert.Equal(115m, _balance.GetUnpaidAccountBalance(new List<long> { _seed.Charge, _seed.Pending }));
            Assert.Equal(75m, _balance.GetUnpaidLineItemBalance(LineItem(_seed.Charge)));

            var summary = _balance.GetAccountSummaryBalances(_account).Tables[0].Rows[0];
            // Columns in order: current, delinquent, unbilled, unpaid deposit, past-due unpaid
            // deposit, paid deposit, interest, then 40 twice, Pending's amount.
            Assert.Equal(new object[] { 69m, 75m, 14m, 70m, 38m, -25m, 4m, 40m, 40m }, summary.ItemArray);
            var viewAll = _balance.GetAccountViewAllBalances(_account).Tables[0].Rows[0];
            Assert.Equal(new object[] { 80m, 69m, 44m, 5m, -10m, -30m }, viewAll.ItemArray);

            var delinquent = _balance.GetDelinquentQualifyingAccount().Tables[0].Rows.Cast<DataRow>().Single(r => (int)r["ACCOUNTKEY"] == _account);
            Assert.Equal(new object[] { "BAL", "M1", 75m }, new[] { delinquent["BILLTYPE"], delinquent["CODE"], delinquent["DELINQUENTBALANCE"] });
        }

        [Fact]
        public void PendingStateCollectionsAndLienBalances()
        {
            // Maps a pending status to the pending state keys to total. Only Collections is given,
            // and only the first of the seven returned columns is 40.
            var states = new Dictionary<LineItemPendingStatus, ArrayList> { { LineItemPendingStatus.Collections, new ArrayList { _seed.PendingState } } };
            var multiple = _balance.GetAccountLineItemPendingStateMultipleBalances(_account, states, _account).Tables[0].Rows[0];
            Assert.Equal(new object[] { 40m, 0m, 0m, 0m, 0m, 0m, 0m }, multiple.ItemArray);
            Assert.Equal(40m, _balance.GetLineItemPendingBalance(_account, new ArrayList { _seed.PendingState }, _account, LineItemPendingStatus.Collections));
            Assert.Equal(0m, _balance.GetLineItemPendingBalance(_account, new ArrayList { _seed.PendingState }, _account, LineItemPendingStatus.Dispute));
            Assert.Equal(40m, _balance.GetUnPaidBalanceForPendingLineItems(_account, _seed.BillType, new ArrayList { _seed.Pending }));
            Assert.Equal(40m, _balance.FetchPastDueBalanceForPendStateLineItems(_account, new ArrayList { _seed.Pending }));
            Assert.Equal(40m, _balance.GetPendingBalanceForLineItems(_account, 0, true, LineItemPendingStatus.Collections));
            Assert.Equal(40m, _balance.GetPendingStatesBalanceForLineItems(_account, _seed.PastBill, 500, true, LineItemPendingStatus.Collections));
            Assert.Equal(0m, _balance.GetPendingStatesBalanceForLineItems(_account, _seed.PastBill, 501, true, LineItemPendingStatus.Collections));

            var now = DateTime.Now;
            var account = _account.ToString();
            // The builders return SQL text whose named parameters Db.Select fills. The whole query
            // gives 115 (Charge and Pending); limiting it to the Pending key or to a
            // COLLECTIONSKEY filter leaves 40.
            Assert.Equal(115m, Db.Select(_balance.FetchCollectionsBalanceQueryIncludingPendingLineItems(account), "@TranDate", now, "@PastDueDate", now).Rows[0][0]);
            Assert.Equal(40m, Db.Select(_balance.FetchCollectionsBalanceQueryIncludingPendingLineItems(account, new List<long> { _seed.Pending }),
                "@TranDate", now, "@PastDueDate", now).Rows[0][0]);
            // This overload's query also takes the @AddressLien, @ParcelLien and @Collection
            // values.
            Assert.Equal(40m, Db.Select(_balance.FetchCollectionsBalanceQueryIncludingPendingLineItems(account, " AND LIPendingState.COLLECTIONSKEY > 1"),
                "@TranDate", now, "@PastDueDate", now, "@AddressLien", "L", "@ParcelLien", "P", "@Collection", "C").Rows[0][0]);
            Assert.Equal(115m, Db.Select(_balance.FetchCollectionsBalanceQuery(_account, now), "@TranDate", now).Rows[0][0]);

            // Rows are narrowed to this account. Their TRANAMT sums to 115, and only Pending's
            // rows carry collections key 500.
            var eligible = Db.Select(_balance.FetchCollLienEligibleAccountQuery(true), "@TranDate", now, "@PastDueDate", now)
                .Rows.Cast<DataRow>().Where(r => (int)r["ACCOUNTKEY"] == _account).ToList();
            Assert.Equal(115m, eligible.Sum(r => (decimal)r["TRANAMT"]));
            Assert.Equal(new object[] { 500 }, eligible.Where(r => (int)r["LINEITEMKEY"] == _seed.Pending).Select(r => r["COLLECTIONSKEY"]));
        }

        [Fact]
        public void TransferAndBudgetBillingBalances()
        {
            int billType = _seed.BillType;
            // true gives Current's 60 and false gives NonProperty's 9; their setups differ only in
            // PROPERTYBASEDFLAG.
            Assert.Equal(60m, _balance.GetCurrentUnpaidBalanceForTransfer(_account, "2021-01-01", billType, true));
            Assert.Equal(9m, _balance.GetCurrentUnpaidBalanceForTransfer(_account, "2021-01-01", billType, false));
            Assert.Equal(85m, _balance.GetPastDueBalanceForTransfer(_account, "2021-01-01", billType, true));
            Assert.Equal(5m, _balance.GetPenaltyBalanceForTransfer(_account, billType, true));
            Assert.Equal(12m, _balance.GetOneOffChargeBalanceForTransfer(_account, true));
            Assert.Equal(7m, _balance.GetApplicationFeeBalanceForTransfer(_account, true));
            // The fee's 7 comes back only with true.
            Assert.Equal(0m, _balance.GetApplicationFeeBalanceForTransfer(_account, false));
            // The application fee columns need the CDR Billing licence, which is not purchased.
            var transfer = _balance.GetAccountMultipleBalanceForTransfer(_account, "'2021-01-01'", billType).Tables[0].Rows[0];
            // The application fee column stays 0 even though the single fee balance was 7.
            Assert.Equal(new object[] { 60m, 9m, 85m, 0m, 5m, 0m, 12m, 0m, 0m, 0m }, transfer.ItemArray);
            // The date given with or without quotes produces the same row.
            Assert.Equal(transfer.ItemArray, _balance.GetAccountMultipleBalanceForTransfer(_account, "2021-01-01", billType).Tables[0].Rows[0].ItemArray);

            BudgetBillingBalances budget;
            var account = ServerApplication.NewComponent<IAccount>();
            account.AccountKey = _account;
            // Only AccountKey is set on the component before the call.
            Assert.True(_balance.GetBudgetBillingBalancesForAccount(account, out budget).IsSuccess);
            Assert.Equal(30m, budget.VarianceAmount);
            Assert.True(_balance.GetBudgetBillingBalancesForBillType(_account, billType, out budget).IsSuccess);
            // VarianceBalance 25 is VarianceAmount 30 less SettlementAmount 5.
            Assert.Equal(new object[] { _account, 30m, 10m, 0m, 70m, 50m, 5m, 25m }, new object[] { budget.AccountKey, budget.VarianceAmount,
                budget.VariantActualTotal, budget.VariantBudgetedTotal, budget.BudgetedActualTotal, budget.BudgetedAmount, budget.SettlementAmount, budget.VarianceBalance });
            Assert.True(_balance.GetBudgetBillingBalancesForPlan(_seed.Plan, new DateTime(2020, 1, 1), new DateTime(2021, 1, 1), out budget).IsSuccess);
            Assert.Equal(25m, budget.VarianceBalance);
            // No budget bill falls in this window: the call still succeeds, but AccountKey is left
            // at 0.
            Assert.True(_balance.GetBudgetBillingBalancesForPlan(_seed.Plan, new DateTime(2021, 1, 1), new DateTime(2022, 1, 1), out budget).IsSuccess);
            Assert.Equal(0, budget.AccountKey);
        }
    }
}
