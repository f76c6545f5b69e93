using System;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;
using Xunit;

namespace Welririx.Billing.Tests
{
    /// <summary>
    /// The helper methods that work on business components: paid status flags and feature switches.
    /// </summary>
    public class HelperMethodsComponentTests
    {
        private static int Key(string sql, params object[] values)
        {
            return Convert.ToInt32(TestDatabase.Scalar(sql, values));
        }

        [Fact]
        public void SetPaidStatusFlagSavesTheChargeAndTheLineItemItWasBilledOn()
        {
            TestDatabase.Start();
            int charge = Key("INSERT INTO Billing.OneoffCharge (Amount) VALUES (25) RETURNING OneoffChargeKey");
            int lineItem = Key("INSERT INTO Billing.LineItem (LineItemAmt) VALUES (25) RETURNING LineItemKey");
            TestDatabase.Scalar("INSERT INTO Billing.AcctTran (LineItemKey, OneoffChargeKey, TranAmt) VALUES (@p0, @p1, 25)", lineItem, charge);
            var oneoffCharge = ServerApplication.NewComponent<IOneoffCharge>();
            oneoffCharge.OneoffChargeKey = charge;
            oneoffCharge.LoadByKey().Assert();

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
            int featureSwitch = (int)BillingFeatureSwitches.AdvancedApprovalAndDemandGeneration;
            HelperMethods.ClearFeatureSwitchCollectionCache();
            TestDatabase.Scalar("DELETE FROM Billing.FeatureSwitch WHERE FeatureSwitchKey = @p0", featureSwitch);
            TestDatabase.Scalar("INSERT INTO Billing.FeatureSwitch (FeatureSwitchKey, ActiveFlag) VALUES (@p0, 'Y')", featureSwitch);
            try
            {
                Assert.True(HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.AdvancedApprovalAndDemandGeneration));
                TestDatabase.Scalar("UPDATE Billing.FeatureSwitch SET ActiveFlag = 'N' WHERE FeatureSwitchKey = @p0", featureSwitch);
                Assert.True(HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.AdvancedApprovalAndDemandGeneration));

                HelperMethods.ClearFeatureSwitchCollectionCache();
                Assert.False(HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.AdvancedApprovalAndDemandGeneration));
            }
            finally
            {
                TestDatabase.Scalar("DELETE FROM Billing.FeatureSwitch WHERE FeatureSwitchKey = @p0", featureSwitch);
                HelperMethods.ClearFeatureSwitchCollectionCache();
            }
        }

        [Fact]
        public void BatchRunsIgnoreParentsAndSkipChecks()
        {
            Assert.Equal(ComponentBatchFlags.IgnoreParentComponents | ComponentBatchFlags.SkipUpdateCheck | ComponentBatchFlags.SkipDBNullProcessing
                | ComponentBatchFlags.OrphanedDetailsRemovalDeferred, HelperMethods.AdjustBatchFlagOptions());
        }
    }
}
