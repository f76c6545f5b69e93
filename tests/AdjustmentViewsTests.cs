/*
 * Checks the three adjustment review views (for review, submitted pending, reviewed) against
 * adjustments and deposit adjustments of an account made for each test. Seed writes an adjustment
 * and its approval row, then records a label under the view's TRANTABLE letter plus the key.
 * Labels uses those labels to turn view rows back into names, sorted, so row order does not
 * matter. The views pick different rows and amounts with the WelririxDecimals switch on, so the
 * tests run both ways and end with it off.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Xunit;

namespace Welririx.Billing.Tests
{
    /// <summary>
    /// The adjustment review views on adjustments of one account, as seen by TESTER, with the
    /// WelririxDecimals switch off and on.
    /// </summary>
    public class AdjustmentViewsTests
    {
        private readonly int _account;
        private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();

        public AdjustmentViewsTests()
        {
            TestDatabase.Start("en-NZ");
            // ON CONFLICT DO NOTHING lets this run for every test without failing on employees
            // already inserted.
            TestDatabase.Scalar("INSERT INTO Resources.Employee (EmployeeID) VALUES ('TESTER'), ('OTHER') ON CONFLICT DO NOTHING");
            _account = Db.Key("INSERT INTO Billing.Account (AccountNumber, BillingCycle) VALUES ('ADJ-VIEWS', 3) RETURNING AccountKey");
        }

        [Fact]
        public void ForReviewListsOthersSubmissionsByApprovalOrAdjustmentStatus()
        {
            // a1 is OTHER's submitted adjustment. a2 and d2 are in status E, a3 is TESTER's own,
            // and a4 is not displayed. Only a1 and d1 pass the default view, and the E ones appear
            // only when the last argument is true.
            var lineItemAdjustment = Seed("a1", false, "OTHER", 'S', 'S', -40m, 35m);
            Seed("a2", false, "OTHER", 'E', 'E', 10m, 10m);
            Seed("a3", false, "TESTER", 'S', 'S', 10m, 10m);
            Seed("a4", false, "OTHER", 'S', 'S', 10m, 10m, "N");
            Seed("d1", true, "OTHER", 'S', 'S', 10m, 0m);
            Seed("d2", true, "OTHER", 'E', 'E', 10m, 0m);
            var water = Db.Key("INSERT INTO Billing.BillType (BillType) VALUES ('WATER') RETURNING BillTypeKey");
            var sewer = Db.Key("INSERT INTO Billing.BillType (BillType) VALUES ('SEWER') RETURNING BillTypeKey");
            var bill = Db.Key("INSERT INTO Billing.Bill (AccountKey, BillTypeKey, BillNumber) VALUES (@p0, @p1, 'B-77') RETURNING BillKey", _account, water);
            var lineItem = Db.Key("INSERT INTO Billing.LineItem (BillKey) VALUES (@p0) RETURNING LineItemKey", bill);
            var comment = Db.Key("INSERT INTO Billing.Comments (Text) VALUES ('please') RETURNING CommentsKey");
            // Gives a1 a line item on a WATER bill but its own bill type SEWER, so the row shows
            // both BillType and AdjustmentBillType.
            TestDatabase.Scalar("UPDATE Billing.Adjustment SET LineItemKey = @p0, BillTypeKey = @p1 WHERE AdjustmentKey = @p2", lineItem, sewer, lineItemAdjustment);
            TestDatabase.Scalar("UPDATE Billing.AdjustmentApproval SET SubmissionCommentsKey = @p0 WHERE AdjustmentKey = @p1", comment, lineItemAdjustment);

            foreach (var decimals in new[] { false, true })
            {
                SetDecimals(decimals);
                DataTablePager view;
                CustomViews.Adjustments.GetForReviewAdjustments(out view, AccountWhere(""), AccountWhere("Deposit"), false).Assert();
                Assert.Equal("a1,d1", Labels(view));
                Assert.True(view.AutoPage);
                var row = view.Table.Rows.Cast<DataRow>().Single(r => (string)r["TRANTABLE"] == "A");
                // Off, the view shows 40, the size of a1's Amount of -40. On, it shows the stored
                // ApprovalAmount of 35.
                Assert.Equal(decimals ? 35m : 40m, (decimal)row["ApprovalAmount"]);
                Assert.Equal(new object[] { "WATER", "SEWER", "Line Item", "OTHER", "ADJ-VIEWS", "B-77", "please" },
                    new[] { "BillType", "AdjustmentBillType", "SourceType", "SubmittedBy", "AccountNumber", "Bill", "SubmissionComments" }.Select(c => row[c]));

                CustomViews.Adjustments.GetForReviewAdjustments(out view, AccountWhere(""), AccountWhere("Deposit"), true).Assert();
                Assert.Equal("a1,a2,d1,d2", Labels(view));
            }
            SetDecimals(false);
        }

        [Fact]
        public void SubmittedPendingListsOwnSubmissionsStillWaiting()
        {
            Seed("a1", false, "TESTER", 'S', 'S', 10m, 10m);
            Seed("a2", false, "TESTER", 'E', 'E', 10m, 10m);
            Seed("a3", false, "OTHER", 'S', 'S', 10m, 10m);
            Seed("d1", true, "TESTER", 'S', 'S', 10m, 0m);
            Seed("d2", true, "TESTER", 'E', 'E', 10m, 0m);

            foreach (var decimals in new[] { false, true })
            {
                SetDecimals(decimals);
                DataTablePager view;
                CustomViews.Adjustments.GetSubmittedPendingAdjustments(out view, AccountWhere(""), AccountWhere("Deposit")).Assert();
                // Off, only status S items are listed. On, TESTER's E items join them. OTHER's a3
                // is never listed.
                Assert.Equal(decimals ? "a1,a2,d1,d2" : "a1,d1", Labels(view));
            }
            SetDecimals(false);
        }

        [Fact]
        public void ReviewedListsOwnDecisionsWithinTheAmountRangeOrRejected()
        {
            // All but a7 are TESTER's decisions. a4 and d3 are approved in the approval row while
            // their adjustment status is still S.
            Seed("a1", false, "TESTER", 'A', 'A', 500m, 500m);
            Seed("a2", false, "TESTER", 'A', 'A', -2000m, 2000m);
            Seed("a3", false, "TESTER", 'R', 'R', 5000m, 5000m);
            Seed("a4", false, "TESTER", 'A', 'S', 500m, 500m);
            Seed("a5", false, "TESTER", 'A', 'A', -300m, 300m);
            Seed("a6", false, "TESTER", 'A', 'A', 50m, 600m);
            Seed("a7", false, "OTHER", 'A', 'A', 500m, 500m);
            Seed("d1", true, "TESTER", 'A', 'A', 300m, 0m);
            Seed("d2", true, "TESTER", 'A', 'A', 3000m, 0m);
            Seed("d3", true, "TESTER", 'A', 'S', 300m, 0m);

            SetDecimals(false);
            DataTablePager view;
            CustomViews.Adjustments.GetReviewedAdjustments(out view).Assert();
            Assert.Equal("a1,a2,a3,a4,a5,a6,d1,d2,d3", Labels(view));
            CustomViews.Adjustments.GetReviewedAdjustments(out view, 100m, 1000m).Assert();
            // Off, the range uses the size of Amount: a1, a4 and d1/d3 at 500 or 300 and a5 at 300
            // fall inside. The rejected a3 is listed despite 5000. a6's 50, a2's 2000 and d2's
            // 3000 fall outside.
            Assert.Equal("a1,a3,a4,a5,d1,d3", Labels(view));

            SetDecimals(true);
            CustomViews.Adjustments.GetReviewedAdjustments(out view).Assert();
            // On, a4 and d3 drop out, and a6 enters the range through its ApprovalAmount of 600,
            // while deposits still go by Amount.
            Assert.Equal("a1,a2,a3,a5,a6,d1,d2", Labels(view));
            CustomViews.Adjustments.GetReviewedAdjustments(out view, 100m, 1000m).Assert();
            Assert.Equal("a1,a3,a5,a6,d1", Labels(view));
            SetDecimals(false);
        }

        /// <summary>An adjustment of the account (or a deposit adjustment) with its approval record.</summary>
        private int Seed(string label, bool deposit, string submittedBy, char approvalStatus, char status, decimal amount, decimal approvalAmount, string displayed = "Y")
        {
            // Deposit adjustments have no ApprovalAmount column, so approvalAmount is used only
            // for plain adjustments.
            var entity = deposit ? "DepositAdjustment" : "Adjustment";
            var key = deposit
                ? Db.Key("INSERT INTO Billing.DepositAdjustment (AccountKey, Amount, Status) VALUES (@p0, @p1, @p2) RETURNING DepositAdjustmentKey", _account, amount, status)
                : Db.Key("INSERT INTO Billing.Adjustment (AccountKey, Amount, Status, ApprovalAmount, TransactionDesignator) VALUES (@p0, @p1, @p2, @p3, 1) RETURNING AdjustmentKey", _account, amount, status, approvalAmount);
            TestDatabase.Scalar("INSERT INTO Billing." + entity + "Approval (" + entity + "Key, Status, IsDisplayed, SubmittedBy) VALUES (@p0, @p1, @p2, @p3)",
                key, approvalStatus, displayed, submittedBy);
            // The A or D prefix matches the TRANTABLE value the views return, keeping an
            // adjustment and a deposit adjustment with the same key apart.
            _labels[(deposit ? "D" : "A") + key] = label;
            return key;
        }

        /// <summary>The caller's where of a view: adjustments of the test's account.</summary>
        private DBOperativeCollection AccountWhere(string forDeposit)
        {
            // An empty prefix filters on Adjustment.Account, and Deposit filters on
            // DepositAdjustment.Account.
            return new DBOperativeCollection { new IDOperativeByCommonID("Billing", forDeposit + "Adjustment.Account", ComparisonOperator.Equal, _account) };
        }

        private string Labels(DataTablePager view)
        {
            var rows = view.Table.Rows.Cast<DataRow>().Where(r => Convert.ToInt32(r["AccountKey"]) == _account);
            return string.Join(",", rows.Select(r => _labels[(string)r["TRANTABLE"] + r["AdjustmentKey"]]).OrderBy(l => l));
        }

        private static void SetDecimals(bool on)
        {
            Db.FeatureSwitch(BillingFeatureSwitches.WelririxDecimals, on);
        }
    }
}
