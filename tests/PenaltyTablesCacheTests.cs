using System;
using Welririx.Billing.BillingCommon.Cache;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class PenaltyTablesCacheTests
    {
        [Fact]
        public void LoadsTheNewestPenaltyTableInEffectOnTheRunDateAndCachesIt()
        {
            TestDatabase.Start("en-NZ");
            var code = Convert.ToInt32(TestDatabase.Scalar("SELECT COALESCE(MAX(PENALTYCODEKEY), 1000) + 1 FROM Billing.PenaltyTable"));
            const string insert = "INSERT INTO Billing.PenaltyTable (PenaltyCodeKey, EffectiveDate) VALUES (@p0, @p1) RETURNING PenaltyTableKey";
            TestDatabase.Scalar(insert, code, new DateTime(2020, 1, 1));
            var inEffect = Convert.ToInt32(TestDatabase.Scalar(insert, code, new DateTime(2021, 1, 1)));
            TestDatabase.Scalar(insert, code, new DateTime(2030, 1, 1));
            TestDatabase.Scalar(insert, code + 1, new DateTime(2021, 6, 1));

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
            Assert.False(cache.ContainsKey(code + 1));
        }
    }
}
