/*
 * Checks cash rounding under three cultures: en-NZ rounds to ten cents with halves away from zero,
 * en-AU to five cents with halves to even, and en-US does not round cash. RoundAmount rounds to
 * the step given under every culture, and DetermineAmountToRound and DetermineChangeToRound
 * replace the amount and put the difference in round.
 */
using Welririx.Billing.BillingCommon;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class RoundingTests
    {
        [Fact]
        public void NewZealandRoundsCashToTenCentsHalfAwayFromZero()
        {
            TestDatabase.Start("en-NZ");
            var rounding = new Rounding();
            // 1.25 is half way between 1.20 and 1.30 and rounds away from zero to 1.30.
            Assert.Equal(1.30m, rounding.RoundAmount(1.25m, 0.10m));
            Assert.Equal(300.0, rounding.RoundAmount(250.0));
            Assert.Equal(200.0, rounding.RoundAmount(220.0, 100));
            Assert.Equal(1.30, rounding.RoundAmount(1.26, 0.10));
            Assert.True(rounding.DoesNeedRound("cash", 0.04m));
            Assert.False(rounding.DoesNeedRound("CASH", 0.05m));

            decimal amount = 1.24m, round;
            // 1.24 becomes 1.20, and round holds the difference, -0.04.
            rounding.DetermineAmountToRound("Cash", ref amount, out round);
            Assert.Equal(1.20m, amount);
            Assert.Equal(-0.04m, round);

            amount = 1.25m;
            // Change of 1.25 goes down to 1.20, whereas RoundAmount took the same half up to 1.30.
            rounding.DetermineChangeToRound("Cash", ref amount, out round);
            Assert.Equal(1.20m, amount);
            Assert.Equal(-0.05m, round);

            amount = 0.03m;
            // Amounts under the step can round to zero: 0.03 becomes 0 with round -0.03.
            rounding.DetermineAmountToRound("Cash", ref amount, out round);
            Assert.Equal(0m, amount);
            Assert.Equal(-0.03m, round);
        }

        [Fact]
        public void AustraliaRoundsCashToFiveCentsHalfToEven()
        {
            TestDatabase.Start("en-AU");
            var rounding = new Rounding();
            // 1.025 is half way between 1.00 and 1.05; halves to even gives 1.00.
            Assert.Equal(1.00m, rounding.RoundAmount(1.025m, 0.05m));
            Assert.True(rounding.DoesNeedRound("Cash", 0.02m));
            Assert.False(rounding.DoesNeedRound("Cash", 0.03m));

            decimal amount = 0.03m, round;
            // 0.03 rounds up to 0.05, so round is +0.02.
            rounding.DetermineAmountToRound("Cash", ref amount, out round);
            Assert.Equal(0.05m, amount);
            Assert.Equal(0.02m, round);

            amount = 1.22m;
            rounding.DetermineChangeToRound("Cash", ref amount, out round);
            Assert.Equal(1.20m, amount);
            Assert.Equal(-0.02m, round);
        }

        [Fact]
        public void OtherCulturesLeaveCashUnrounded()
        {
            TestDatabase.Start("en-US");
            var rounding = new Rounding();
            // RoundAmount still rounds to the step given under en-US.
            Assert.Equal(1.20m, rounding.RoundAmount(1.24m, 0.10m));
            Assert.False(rounding.DoesNeedRound("Cash", 0.01m));

            decimal amount = 1.24m, round;
            // en-US cash is left as it is, with no rounding difference.
            rounding.DetermineAmountToRound("Cash", ref amount, out round);
            Assert.Equal(1.24m, amount);
            Assert.Equal(0m, round);
        }
    }
}
