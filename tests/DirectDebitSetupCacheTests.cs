/*
 * Loads direct debit cycle days into DirectDebitSetupCache for one month and checks the extract
 * dates it computes. An extract date is the latest cycle day on or before the given date, moved on
 * by a count of business days past weekends and holidays, or DateTime.MinValue for an account
 * without a usable setup.
 */
using System;
using Welririx.Billing.BillingCommon.Cache;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class DirectDebitSetupCacheTests
    {
        /// <summary>
        /// Creates an account, with a direct debit setup when a cycle day is given, and an activity
        /// row whose bill key is 1 when unbilledActivity holds and 2 otherwise.
        /// </summary>
        private static int Account(int? cycleDay, DateTime? expires, bool unbilledActivity)
        {
            int account = Db.Insert("BILLING.ACCOUNT", "ACCOUNTKEY", "ACCOUNTNUMBER", "DD");
            if (cycleDay.HasValue)
            {
                TestDatabase.Scalar("INSERT INTO BILLING.ACCOUNTDIRECTDEBIT (ACCOUNTKEY, DIRECDEBITCYCLE, EFFECTIVEDATE, EXPIREDATE) VALUES (@p0, @p1, @p2, @p3)",
                    account, cycleDay.Value, new DateTime(2030, 1, 1), (object)expires ?? DBNull.Value);
            }
            TestDatabase.Scalar("INSERT INTO BILLING.ACCOUNTACTIVITY (ACCOUNTKEY, BILLKEY) VALUES (@p0, @p1)", account, unbilledActivity ? 1 : 2);
            return account;
        }

        [Fact]
        public void ExtractDatesFromCycleDaysSkipWeekendsAndHolidays()
        {
            var user = TestDatabase.Start();
            // Wednesday 26 and Monday 3 March 2031 are holidays.
            foreach (var holiday in new[] { new DateTime(2031, 3, 26), new DateTime(2031, 3, 3) })
                TestDatabase.Scalar("INSERT INTO RESOURCES.HOLIDAY (HOLDATE) VALUES (@p0)", holiday);
            int sameMonth = Account(25, null, true), lastDay = Account(31, null, true), noDay = Account(0, null, true);
            int expired = Account(25, new DateTime(2031, 2, 1), true), billed = Account(25, null, false), none = Account(null, null, true);
            DateTime from = new DateTime(2031, 3, 1), to = new DateTime(2031, 3, 31);

            var cache = new DirectDebitSetupCache();
            cache.LoadDirectDebitSetupCycleDays(user, from, to);

            // Tuesday 25 March, then Thursday 27 and Friday 28 past the holiday.
            Assert.Equal(new DateTime(2031, 3, 28), cache.CalculateExtractDate(new DateTime(2031, 3, 28), sameMonth, 2));
            // Day 31 of February is Friday 28; one business day past the weekend and the holiday.
            Assert.Equal(new DateTime(2031, 3, 4), cache.CalculateExtractDate(new DateTime(2031, 3, 10), lastDay, 1));
            // With no business days the cycle day itself comes back; the 10th falls before the
            // 25th, so the 25th of the month before is taken.
            Assert.Equal(new DateTime(2030, 12, 25), cache.CalculateExtractDate(new DateTime(2031, 1, 10), sameMonth, 0));
            // A cycle day of 0 returns the given date unchanged, whatever the count.
            Assert.Equal(new DateTime(2031, 1, 6), cache.CalculateExtractDate(new DateTime(2031, 1, 6), noDay, 3));
            // An expiry before the loaded range, no unbilled activity and no setup at all each
            // give DateTime.MinValue.
            foreach (var account in new[] { expired, billed, none })
                Assert.Equal(DateTime.MinValue, cache.CalculateExtractDate(new DateTime(2031, 3, 28), account, 2));

            // This overload takes no account and needs no prior load: one business day after the
            // 25th, past the holiday on the 26th, is the 27th, with the time of day dropped.
            Assert.Equal(new DateTime(2031, 3, 27), new DirectDebitSetupCache().CalculateExtractDate(user, from, new DateTime(2031, 3, 25, 9, 0, 0), 1));
        }
    }
}
