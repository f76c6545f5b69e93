/*
 * Checks billing SQL built for each database vendor and runs it against the test database. One
 * test runs a bill run's bill-balance update statements and reads back the amounts they set.
 * Another checks that the query service resolved follows the provider's platform vendor. A third
 * checks which budget billing plans and settlement schedules the plan queries return for an
 * account.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Data;
using Welririx.Core.Data.Provider;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class BillingSqlTests
    {
        [Fact]
        public void BillRunStatementsSetOverageDepositDueFinalAndPriorAmounts()
        {
            var user = TestDatabase.Start();
            int account = Db.Insert("BILLING.ACCOUNT", "ACCOUNTKEY", "ACCOUNTNUMBER", "RUN-1");
            int billType = Db.Insert("BILLING.BILLTYPE", "BILLTYPEKEY", "BILLTYPE", "RUN");
            int billRun = Db.Key("INSERT INTO BILLING.BILLRUN DEFAULT VALUES RETURNING BILLRUNKEY");
            const string billColumns = "ACCOUNTKEY, BILLTYPEKEY, BILLRUNKEY, BATCHIDENTIFIER, BILLAMT, PREVIOUSBILLKEY";
            // The previous bill, with amount 40, is the one the run's bill points to through
            // PREVIOUSBILLKEY, and the test expects 40 to come back as PRIORBILLAMT.
            int previous = Db.Insert("BILLING.BILL", "BILLKEY", billColumns, account, billType, 1, 1, 40m, 1);
            // BILLAMT as the SQL Server-only bucket statement would have set it.
            int bill = Db.Insert("BILLING.BILL", "BILLKEY", billColumns, account, billType, billRun, 7, 100m, previous);
            int deposit = Db.Insert("BILLING.LINEITEM", "LINEITEMKEY", "BILLKEY", bill);
            var tranDate = new DateTime(2020, 1, 1);
            // A deposit transaction of 20 on a line item of the run's bill. The test expects it to
            // appear as DEPDUEAMT.
            Db.Insert("BILLING.DEPTRAN", "DEPTRANNO", "ACCOUNTKEY, LINEITEMKEY, TRANSACTIONDESIGNATOR, TRANAMT, TRANDTTM", account, deposit, 3, 20m, tranDate);
            int over = Db.Insert("BILLING.PAYMENT", "PAYKEY", "ACCOUNTKEY, STATUS", account, "OVER");
            // An account transaction of -30 tied to the account's OVER payment. The test expects
            // it to appear as OVERAMT.
            Db.Insert("BILLING.ACCTTRAN", "TRANNO", "ACCOUNTKEY, PAYKEY, TRANSACTIONDESIGNATOR, TRANAMT, TRANDATE", account, over, 6, -30m, tranDate);

            // The statements are built for this bill type, batch identifier 7 and this bill run,
            // which match only the bill seeded with batch 7 and billRun.
            var statements = new AccountBalance(user).FetchUpdateBillBalanceQueries(DateTime.Now, new List<int> { billType }, 7, billRun);

            Assert.Equal(5, statements.Length);
            // The bucket statement is SQL Server's UPDATE ... FROM with the target repeated: not run here.
            Assert.Contains("FROM   BILLING.BILL", statements[2].Sql);
            // The other four statements run in order, and Assert throws on the first one whose
            // Result failed.
            foreach (var statement in statements.Where((s, i) => i != 2)) DatabaseOperations.ExecuteNonSelectQuery(statement, user).Assert();
            var row = Db.Select("SELECT OVERAMT, DEPDUEAMT, BILLAMT, PRIORBILLAMT FROM BILLING.BILL WHERE BILLKEY = @Bill", "@Bill", bill).Rows[0];
            // Worked through: OVERAMT -30 and DEPDUEAMT 20 come from the seeded rows, PRIORBILLAMT
            // 40 comes from the previous bill, and BILLAMT changes from 100 to 90, which matches
            // 100 + (-30) + 20.
            Assert.Equal(new object[] { -30m, 20m, 90m, 40m }, row.ItemArray);
        }

        [Fact]
        public void BillingSqlIsTheProvidersVendors()
        {
            TestDatabase.Start();
            Assert.IsType<SqlServerBillingQueryService>(QueryService.ResolveFor<BillingQueryService>());
            // This uses the same connection string but sets the platform vendor to Oracle.
            // Resolving against this provider picks the Oracle query service, while the default
            // provider gives the SQL Server one.
            var oracle = new PgSqlProvider(Environment.GetEnvironmentVariable("WELRIRIX_DB"), PlatformVendor.Oracle);
            Assert.IsType<OracleBillingQueryService>(QueryService.ResolveFor<BillingQueryService>(oracle));
        }

        [Fact]
        public void BudgetBillingPlansAndSettlementSchedulesLeaveClosedAndInactivePlansOut()
        {
            TestDatabase.Start();
            var sql = QueryService.ResolveFor<BillingQueryService>();
            int account = Db.Insert("BILLING.ACCOUNT", "ACCOUNTKEY", "ACCOUNTNUMBER", "BBP-1");
            TestDatabase.Scalar("INSERT INTO BILLING.BUDGETBILLINGPLANSETUP (CODE) VALUES ('BBP-SQL')");
            // One plan is created for each status A, C and I. Each plan's settlement gets two
            // scheduled dates, one before and one after the @BillingPeriodTo value used below.
            var plans = new[] { "A", "C", "I" }.Select(status =>
            {
                int plan = Db.Insert("BILLING.BUDGETBILLINGPLAN", "BUDGETBILLINGPLANKEY", "ACCOUNTKEY, BILLTYPEKEY, BUDGETBILLINGPLANSETUP, STATUS", account, 5, "BBP-SQL", status);
                int settlement = Db.Insert("BILLING.SETTLEMENT", "SETTLEMENTKEY", "BUDGETBILLINGPLANKEY", plan);
                TestDatabase.Scalar("INSERT INTO BILLING.SETTLEMENTSCHEDULE (SETTLEMENTKEY, SETTLEMENTSCHEDULEDDATE) VALUES (@p0, @p1), (@p0, @p2)",
                    settlement, new DateTime(2020, 6, 1), new DateTime(2021, 6, 1));
                return plan;
            }).ToList();

            // Only the plan that is neither closed (C) nor inactive (I) is active: its due schedule, and its one schedule to come.
            Assert.Equal(new object[] { plans[0] }, Db.Select(sql.BudgetBillingPlansForAccounts(5, account.ToString())).Rows.Cast<DataRow>().Select(r => r["BudgetBillingPlanKey"]));
            // The plan keys go in as a comma-separated list. Assert.Single requires exactly one
            // row, and the count comes back as a long, hence 1L.
            var schedule = Assert.Single(Db.Select(sql.ActiveSettlementSchedulesForAccounts(string.Join(",", plans)), "@BillingPeriodTo", new DateTime(2021, 1, 1)).Rows.Cast<DataRow>());
            Assert.Equal(new object[] { plans[0], 1L }, new[] { schedule["BudgetBillingPlanKey"], schedule["FutureSettlementScheduleCount"] });
        }
    }
}
