/*
 * Checks HelperMethods, mostly against the test database. Generated parameter names feed a real IN
 * query whose rows SelectDistinct reduces, and the vendor null function and date strings are run
 * or parsed back. Deposit payoff amounts are read from seeded deposit transactions, and the
 * paid-status and feature-switch helpers are checked through the rows and cache they touch.
 */
using System;
using System.Data;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;
using Xunit;

#pragma warning disable 618 // FormatDateTimeToString is obsolete and still one of the helpers

namespace Welririx.Billing.Tests
{
    /// <summary>
    /// The helper methods: IN-list parameters, select distinct, the vendor null function, dates,
    /// deposit payoff, paid status flags and feature switches.
    /// </summary>
    public class HelperMethodsTests
    {
        [Fact]
        public void HelperMethodsOverTheDatabase()
        {
            var user = TestDatabase.Start();
            // Four accounts, two of them sharing HLP-B and one with a NULL number, so the distinct
            // step has a duplicate and a null to handle.
            var keys = new[] { "HLP-B", "HLP-A", "HLP-B", null }.Select(n => Db.Insert("BILLING.ACCOUNT", "ACCOUNTKEY", "ACCOUNTNUMBER", (object)n ?? DBNull.Value)).ToArray();
            var parameters = new DBParameterCollection { new DBParameter("@accntKey4", keys[0], DbType.Int32) };
            // Asking for five names over four keys still yields @accntKey0 to @accntKey4 in order.
            var names = HelperMethods.CreateParameters(5, keys, parameters);
            Assert.Equal(new[] { "@accntKey0", "@accntKey1", "@accntKey2", "@accntKey3", "@accntKey4" }, names);
            // A name already in the collection keeps its value.
            Assert.Equal(keys[0], parameters.Contains("@accntKey4").Value);
            var data = new DataSet();
            DatabaseOperations.ExecuteSelectQuery("SELECT ACCOUNTNUMBER FROM BILLING.ACCOUNT WHERE ACCOUNTKEY IN (" + string.Join(", ", names) + ")", parameters, user, ref data).Assert();
            var distinct = HelperMethods.SelectDistinct("Numbers", data.Tables[0], "ACCOUNTNUMBER");
            // Duplicates collapse and the rows come back sorted, with the NULL first.
            Assert.Equal(new object[] { DBNull.Value, "HLP-A", "HLP-B" }, distinct.Rows.Cast<DataRow>().Select(r => r[0]));

            DBParameter zero;
            // With the user's provider vendor the function is ISNULL, and the default 5 comes back
            // as an out parameter named @Default, which the query then binds.
            var nullFunction = HelperMethods.GetNullFunc(user.GetProvider().PlatformVendor, "MAX(TRANAMT)", 5, "@Default", out zero);
            Assert.Equal("ISNULL(MAX(TRANAMT), @Default)", nullFunction);
            DatabaseOperations.ExecuteSelectQuery("SELECT " + nullFunction + " FROM BILLING.ACCTTRAN WHERE ACCOUNTKEY = -1", new DBParameterCollection { zero }, user, ref data).Assert();
            // No row matches account -1, so MAX is NULL and the default 5 is returned.
            Assert.Equal(5m, data.Tables[0].Rows[0][0]);
            Assert.Equal("NVL(EXPIREDATE, @From)", HelperMethods.GetNullFunc(PlatformVendor.Oracle, "EXPIREDATE", "@From"));

            var christmas = new DateTime(2020, 12, 25, 22, 30, 0);
            // The SQL Server date literal is cast back by the database and parsed, so the round
            // trip keeps both date and time.
            var read = TestDatabase.Scalar("SELECT CAST(" + HelperMethods.FormatDateTimeToString(christmas, PlatformVendor.SqlServer) + " AS timestamp)");
            Assert.Equal(christmas, HelperMethods.ParseDateTimeValue(read));
            Assert.Equal(DateTime.MinValue, HelperMethods.ParseDateTimeValue(DBNull.Value));
            Assert.Equal(DateTime.MinValue, HelperMethods.ParseDateTimeValue("no date"));
            // The Oracle form is TO_DATE with a month-first, 12-hour pattern.
            Assert.Equal(" TO_DATE('12/25/2020 10:30:00 PM', 'mm/dd/yyyy hh:mi:ss AM') ", HelperMethods.FormatDateTimeToString(christmas, PlatformVendor.Oracle));

            int account = keys[1];
            // A line item with PENDTYPE C holds the second deposit transaction, which only the
            // third payoff call counts.
            int pending = Db.Insert("BILLING.LINEITEM", "LINEITEMKEY", "PENDTYPE", "C");
            const string depTran = "ACCOUNTKEY, LINEITEMKEY, TRANSACTIONDESIGNATOR, TRANAMT, TRANDTTM";
            Db.Insert("BILLING.DEPTRAN", "DEPTRANNO", depTran, account, 1, 3, 75.456m, new DateTime(2020, 1, 1));
            Db.Insert("BILLING.DEPTRAN", "DEPTRANNO", depTran, account, pending, 3, 10m, new DateTime(2020, 1, 1));
            // The payoff is capped at the amount given: 75.456 rounds to 75.46 under a cap of 100,
            // a cap of 50 gives 50, and passing true adds the pending line item's 10 for 85.46.
            Assert.Equal(75.46, HelperMethods.VerifyDepositPayoffAmount(user, account, 100));
            Assert.Equal(50.0, HelperMethods.VerifyDepositPayoffAmount(user, account, 50));
            Assert.Equal(85.46, HelperMethods.VerifyDepositPayoffAmount(user, account, 100, true));
        }

        [Fact]
        public void SetPaidStatusFlagSavesTheChargeAndTheLineItemItWasBilledOn()
        {
            TestDatabase.Start();
            int charge = Db.Key("INSERT INTO Billing.OneoffCharge (Amount) VALUES (25) RETURNING OneoffChargeKey");
            int lineItem = Db.Key("INSERT INTO Billing.LineItem (LineItemAmt) VALUES (25) RETURNING LineItemKey");
            TestDatabase.Scalar("INSERT INTO Billing.AcctTran (LineItemKey, OneoffChargeKey, TranAmt) VALUES (@p0, @p1, 25)", lineItem, charge);
            var oneoffCharge = ServerApplication.NewComponent<IOneoffCharge>();
            oneoffCharge.OneoffChargeKey = charge;
            oneoffCharge.LoadByKey().Assert();

            // Marking the charge paid also sets PaidStat on the line item that its account
            // transaction points at.
            Assert.True(HelperMethods.SetPaidStatusFlag(oneoffCharge, true).IsSuccess);
            Assert.Equal("YY", TestDatabase.Scalar("SELECT o.FullyPaidStat || l.PaidStat FROM Billing.OneoffCharge o, Billing.LineItem l WHERE o.OneoffChargeKey = @p0 AND l.LineItemKey = @p1", charge, lineItem));

            // A line item manages no paid status of its own through the helper.
            var item = ServerApplication.NewComponent<ILineItem>();
            item.LineItemKey = lineItem;
            Assert.False(HelperMethods.SetPaidStatusFlag(item, false).IsSuccess);
        }

        [Fact]
        public void FeatureSwitchIsReadOnceUntilTheCacheIsCleared()
        {
            TestDatabase.Start();
            var featureSwitch = BillingFeatureSwitches.AdvancedApprovalAndDemandGeneration;
            Db.FeatureSwitch(featureSwitch, true);
            Assert.True(HelperMethods.IsFeatureSwitchActivated(featureSwitch));

            TestDatabase.Scalar("UPDATE Billing.FeatureSwitch SET ActiveFlag = 'N' WHERE FeatureSwitchKey = @p0", (int)featureSwitch);
            // The first read is cached, so the database change goes unseen until the cache is
            // cleared.
            Assert.True(HelperMethods.IsFeatureSwitchActivated(featureSwitch));
            HelperMethods.ClearFeatureSwitchCollectionCache();
            Assert.False(HelperMethods.IsFeatureSwitchActivated(featureSwitch));
        }

        [Fact]
        public void BatchRunsIgnoreParentsAndSkipChecks()
        {
            Assert.Equal(ComponentBatchFlags.IgnoreParentComponents | ComponentBatchFlags.SkipUpdateCheck | ComponentBatchFlags.SkipDBNullProcessing
                | ComponentBatchFlags.OrphanedDetailsRemovalDeferred, HelperMethods.AdjustBatchFlagOptions());
        }
    }
}
