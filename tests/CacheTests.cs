/*
 * Checks the lookup caches of CacheManager and LineItemSetupCache. TryGetValue loads a component
 * from the database on a miss and returns the same instance on a later hit; for a key with no row
 * it fails and sets its output to null. The generic AssertCaches helper runs that sequence through
 * a delegate, so each cache's TryGetValue is passed in as a method group or a lambda. Further
 * tests cover caches tied to a date or a setup: user exceptions for a bill type, the average
 * annual consumption setup, and the penalty tables in effect on a run date.
 */
using System;
using Welririx.Billing.BillingCommon.Cache;
using Welririx.Core;
using Welririx.Core.BatchProcessing;
using Welririx.Resources.RateTable;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// This delegate has the same shape as the caches' TryGetValue, so a method group with an
        /// out parameter can be passed in, which a Func cannot express.
        /// </summary>
        private delegate Result Lookup<T>(int key, out T component);

        /// <summary>A miss loads the row of the key, a hit gives the same component, an unknown key an error.</summary>
        private static void AssertCaches<T>(Lookup<T> lookup, int key, Func<T, object> keyOf) where T : class
        {
            T component, again;
            Assert.True(lookup(key, out component).IsSuccess);
            // keyOf is null for a collection component that has no key of its own. Otherwise the
            // loaded component must carry the requested key; Convert.ToInt32 lets the key
            // property's type differ from int.
            if (keyOf != null) Assert.Equal(key, Convert.ToInt32(keyOf(component)));
            Assert.True(lookup(key, out again).IsSuccess);
            Assert.Same(component, again);
            // No row is expected for int.MaxValue, so the lookup must fail and overwrite the
            // component held in again with null.
            Assert.False(lookup(int.MaxValue, out again).IsSuccess);
            Assert.Null(again);
        }

        [Fact]
        public void KeyedCachesLoadOnAMissKeepTheComponentAndRejectAnUnknownKey()
        {
            var user = TestDatabase.Start();
            var caches = new CacheManager();
            var lineItemSetups = new LineItemSetupCache();

            AssertCaches<IAccount>(caches.AccountProxyCache.TryGetValue,
                Db.Key("INSERT INTO Billing.Account (AccountNumber) VALUES ('C-1') RETURNING AccountKey"), c => c.AccountKey);
            AssertCaches<IBill>(caches.BillProxyCache.TryGetValue,
                Db.Key("INSERT INTO Billing.Bill DEFAULT VALUES RETURNING BillKey"), c => c.BillKey);
            AssertCaches<IBillType>(caches.BillTypeProxyCache.TryGetValue,
                Db.Key("INSERT INTO Billing.BillType (BillType) VALUES ('C') RETURNING BillTypeKey"), c => c.BillTypeKey);
            // LineItemSetupCache also takes the user, so a lambda adapts its three-argument
            // TryGetValue to the Lookup shape.
            AssertCaches((int key, out ILineItemSetup c) => lineItemSetups.TryGetValue(key, user, out c),
                Db.Key("INSERT INTO Billing.LineItemSetup (LineItem) VALUES ('C') RETURNING LineItemSetupKey"), c => c.LineItemSetupKey);
            AssertCaches<IAccountService>(caches.AccountServiceProxyCache.TryGetValue,
                Db.Key("INSERT INTO Billing.AccountService DEFAULT VALUES RETURNING AccountServiceKey"), c => c.AccountServiceKey);
            AssertCaches<IRateTableDetail>(caches.RateTableDetailProxyCache.TryGetValue,
                Db.Key("INSERT INTO Resources.RateTableDetail DEFAULT VALUES RETURNING RateTableDetailKey"), c => c.RateTableDetailKey);
        }

        [Fact]
        public void UserExceptionsCacheLoadsTheExceptionCodesOfABillType()
        {
            TestDatabase.Start();
            int billType = Db.Key("INSERT INTO Billing.BillType (BillType) VALUES ('UE') RETURNING BillTypeKey");
            // An exception row for this bill type that took effect yesterday, so it is in effect
            // on the date of Today passed to the cache below.
            TestDatabase.Scalar("INSERT INTO Core_BatchProcessing.BatchProcessException (Process, ProcessType, EffectiveDate) VALUES (@p0, 2, @p1)", billType, DateTime.Today.AddDays(-1));
            var caches = new CacheManager();

            AssertCaches<IBatchProcessExceptionCollection>(caches.UserExceptionsProxyCache(DateTime.Today).TryGetValue, billType, null);
        }

        [Fact]
        public void AvgAnnualConsumptionCacheTakesTheFirstSetupRecordAndFailsWhenThereIsNone()
        {
            TestDatabase.Start();
            // Emptying the setup table makes the first lookup fail with a null output. The later
            // insert then gives the lookup exactly one row to load.
            TestDatabase.Scalar("DELETE FROM Billing.AvgAnnualConsumptionSetup");
            var cache = new CacheManager().AvgAnnConsProxyCache;
            IAvgAnnualConsumptionSetup setup, again;

            Assert.False(cache.TryGetValue(1, out setup).IsSuccess);
            Assert.Null(setup);

            int key = Db.Key("INSERT INTO Billing.AvgAnnualConsumptionSetup DEFAULT VALUES RETURNING AvgAnnualConsumptionSetupKey");
            Assert.True(cache.TryGetValue(key, out setup).IsSuccess);
            Assert.Equal(key, setup.AvgAnnualConsumptionSetupKey);
            Assert.True(cache.TryGetValue(key, out again).IsSuccess);
            Assert.Same(setup, again);
        }

        [Fact]
        public void PenaltyTablesCacheLoadsTheNewestTableInEffectOnTheRunDateAndCachesIt()
        {
            TestDatabase.Start("en-NZ");
            // One more than the highest penalty code in use, so neither code nor code + 1 has
            // tables left over from other runs.
            var code = Db.Key("SELECT COALESCE(MAX(PENALTYCODEKEY), 1000) + 1 FROM Billing.PenaltyTable");
            const string insert = "INSERT INTO Billing.PenaltyTable (PenaltyCodeKey, EffectiveDate) VALUES (@p0, @p1) RETURNING PenaltyTableKey";
            TestDatabase.Scalar(insert, code, new DateTime(2020, 1, 1));
            var inEffect = Db.Key(insert, code, new DateTime(2021, 1, 1));
            TestDatabase.Scalar(insert, code, new DateTime(2030, 1, 1));
            TestDatabase.Scalar(insert, code + 1, new DateTime(2021, 6, 1));

            // Three tables of code start at different dates, and the run date falls after the
            // first two. Only the newest one not after the run date, inEffect, is expected, so the
            // older table in effect is dropped and the future one is left out.
            var cache = new CacheManager().GetPenaltyTablesProxyCache(new DateTime(2022, 6, 1));
            IPenaltyTableCollection tables;
            cache.TryGetValue(code, out tables).Assert();
            var loaded = (PenaltyTableCollection)tables;
            Assert.Equal(1, loaded.Count);
            Assert.Equal(inEffect, ((PenaltyTable)loaded[0]).PenaltyTableKey);
            Assert.True(cache.ContainsKey(code));

            // A code whose only table starts after the run date has none in effect: not cached.
            cache.RunDate = new DateTime(2021, 1, 1);
            var result = cache.TryGetValue(code + 1, out tables);
            Assert.True(result.HasFailed);
            Assert.Null(tables);
            // A failed load adds no entry for the key, unlike the successful load of code above.
            Assert.False(cache.ContainsKey(code + 1));
        }
    }
}
