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
        private delegate Result Lookup<T>(int key, out T component);

        /// <summary>A miss loads the row of the key, a hit gives the same component, an unknown key an error.</summary>
        private static void AssertCaches<T>(Lookup<T> lookup, int key, Func<T, object> keyOf) where T : class
        {
            T component, again;
            Assert.True(lookup(key, out component).IsSuccess);
            if (keyOf != null) Assert.Equal(key, Convert.ToInt32(keyOf(component)));
            Assert.True(lookup(key, out again).IsSuccess);
            Assert.Same(component, again);
            Assert.False(lookup(int.MaxValue, out again).IsSuccess);
            Assert.Null(again);
        }

        private static int Insert(string sql)
        {
            return Convert.ToInt32(TestDatabase.Scalar(sql));
        }

        [Fact]
        public void KeyedCachesLoadOnAMissKeepTheComponentAndRejectAnUnknownKey()
        {
            var user = TestDatabase.Start();
            var caches = new CacheManager();
            var lineItemSetups = new LineItemSetupCache();

            AssertCaches<IAccount>(caches.AccountProxyCache.TryGetValue,
                Insert("INSERT INTO Billing.Account (AccountNumber) VALUES ('C-1') RETURNING AccountKey"), c => c.AccountKey);
            AssertCaches<IBill>(caches.BillProxyCache.TryGetValue,
                Insert("INSERT INTO Billing.Bill DEFAULT VALUES RETURNING BillKey"), c => c.BillKey);
            AssertCaches<IBillType>(caches.BillTypeProxyCache.TryGetValue,
                Insert("INSERT INTO Billing.BillType (BillType) VALUES ('C') RETURNING BillTypeKey"), c => c.BillTypeKey);
            AssertCaches((int key, out ILineItemSetup c) => lineItemSetups.TryGetValue(key, user, out c),
                Insert("INSERT INTO Billing.LineItemSetup (LineItem) VALUES ('C') RETURNING LineItemSetupKey"), c => c.LineItemSetupKey);
            AssertCaches<IAccountService>(caches.AccountServiceProxyCache.TryGetValue,
                Insert("INSERT INTO Billing.AccountService DEFAULT VALUES RETURNING AccountServiceKey"), c => c.AccountServiceKey);
            AssertCaches<IRateTableDetail>(caches.RateTableDetailProxyCache.TryGetValue,
                Insert("INSERT INTO Resources.RateTableDetail DEFAULT VALUES RETURNING RateTableDetailKey"), c => c.RateTableDetailKey);
        }

        [Fact]
        public void UserExceptionsCacheLoadsTheExceptionCodesOfABillType()
        {
            TestDatabase.Start();
            int billType = Insert("INSERT INTO Billing.BillType (BillType) VALUES ('UE') RETURNING BillTypeKey");
            TestDatabase.Scalar("INSERT INTO Core_BatchProcessing.BatchProcessException (Process, ProcessType, EffectiveDate) VALUES (@p0, 2, @p1)", billType, DateTime.Today.AddDays(-1));
            var caches = new CacheManager();

            AssertCaches<IBatchProcessExceptionCollection>(caches.UserExceptionsProxyCache(DateTime.Today).TryGetValue, billType, null);
        }

        [Fact]
        public void AvgAnnualConsumptionCacheTakesTheFirstSetupRecordAndFailsWhenThereIsNone()
        {
            TestDatabase.Start();
            TestDatabase.Scalar("DELETE FROM Billing.AvgAnnualConsumptionSetup");
            var cache = new CacheManager().AvgAnnConsProxyCache;
            IAvgAnnualConsumptionSetup setup, again;

            Assert.False(cache.TryGetValue(1, out setup).IsSuccess);
            Assert.Null(setup);

            int key = Insert("INSERT INTO Billing.AvgAnnualConsumptionSetup DEFAULT VALUES RETURNING AvgAnnualConsumptionSetupKey");
            Assert.True(cache.TryGetValue(key, out setup).IsSuccess);
            Assert.Equal(key, setup.AvgAnnualConsumptionSetupKey);
            Assert.True(cache.TryGetValue(key, out again).IsSuccess);
            Assert.Same(setup, again);
        }
    }
}
