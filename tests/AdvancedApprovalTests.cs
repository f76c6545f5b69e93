/*
 * Drives AdvancedApproval through submit, approve and reject on approval schemes written to the
 * database, checking the saved status and target level after each step. Helpers insert a scheme
 * with its group and line item type, and levels with limits and holders. Submit and Saved reduce
 * the outcome to a status letter and a level key: "S" plus a key for an item waiting at that
 * level, "A1" for approved. Review reloads an item as another employee sees it, so holders act in
 * turn. Handlers registered under formula keys serve as early and post formulas and count their
 * calls.
 */
using System;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.CT.Business;
using Welririx.Resources;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class AdvancedApprovalTests
    {
        private static IAccessUser Switches(bool advancedApproval)
        {
            var user = TestDatabase.Start();
            // The demand generation switch is always turned off, so advancedApproval alone decides
            // whether AdvancedApproval can be built.
            Db.FeatureSwitch(BillingFeatureSwitches.AdvancedApproval, advancedApproval);
            Db.FeatureSwitch(BillingFeatureSwitches.AdvancedApprovalAndDemandGeneration, false);
            return user;
        }

        /// <summary>A scheme and the line item type it reviews: returns the scheme key, the type key through typeKey.</summary>
        private static int Scheme(char style, out int typeKey, int earlyRejection = 1, int earlyApproval = 1, int postRejection = 1, int postApproval = 1)
        {
            // The four formula keys default to 1; tests that check formulas pass the keys of
            // handlers they registered.
            int scheme = Db.Key("INSERT INTO CT.ApprovalScheme (ApprovalStyle, EarlyRejectionFormulaKey, EarlyFinalApprovalFormulaKey, "
                + "PostRejectionFormulaKey, PostFinalApprovalFormulaKey) VALUES (@p0, @p1, @p2, @p3, @p4) RETURNING ApprovalSchemeKey",
                style.ToString(), earlyRejection, earlyApproval, postRejection, postApproval);
            typeKey = Type(Db.Key("INSERT INTO CT.ApprovalGroup (ApprovalSchemeKey) VALUES (@p0) RETURNING ApprovalGroupKey", scheme));
            return scheme;
        }

        private static int Type(int groupKey)
        {
            return Db.Key("INSERT INTO CT.ApprovalLineItemType (ApprovalGroupKey) VALUES (@p0) RETURNING ApprovalLineItemTypeKey", groupKey);
        }

        /// <summary>
        /// holder may list several employees separated by commas, each given the level.
        /// rejectionLevel names the level a rejection here returns to, and 1 ends the workflow.
        /// </summary>
        private static int Level(int scheme, int sequence, decimal upTo, string holder, bool coSign = false, int rejectionLevel = 1)
        {
            int level = Db.Key("INSERT INTO CT.ApprovalLevel (ApprovalSchemeKey, ApprovalLevelName, LevelSequence, ApproveUptoAmt, "
                + "CoSignRequiredFlag, RejectionLevelKey) VALUES (@p0, @p1, @p2, @p3, @p4, @p5) RETURNING ApprovalLevelKey",
                scheme, "L" + sequence, sequence, upTo, coSign ? "Y" : "N", rejectionLevel);
            foreach (var employee in holder.Split(','))
            {
                TestDatabase.Scalar("INSERT INTO CT.ApprovalLevelUser (ApprovalLevelKey, EmployeeID) VALUES (@p0, @p1)", level, employee);
            }
            return level;
        }

        private static BillingApproval Item(IAccessUser user, int typeKey, decimal amount)
        {
            return new BillingApproval { UserInfo = user, LineItemTypeKey = typeKey, ApprovalAmt = amount };
        }

        /// <summary>Submits a new item; gives the result and the saved status and target level ("" when nothing was saved).</summary>
        private static string Submit(IAccessUser user, int typeKey, decimal amount, out Result result)
        {
            var item = Item(user, typeKey, amount);
            result = new AdvancedApproval(item).Submit();
            // A key of 0 means no row was saved.
            return item.BillingApprovalKey == 0 ? "" : Saved(item.BillingApprovalKey);
        }

        private static string Saved(int approvalKey)
        {
            // Concatenates status and target level key, for example S followed by the key of the
            // level the item waits at.
            return (string)TestDatabase.Scalar("SELECT ApprovalStatus || TargetLevelKey FROM CT.BillingApproval WHERE BillingApprovalKey = @p0", approvalKey);
        }

        private static IAccessUser Reviewer(string employeeId)
        {
            // Builds a user for the employee on the provider of a freshly started session's user.
            return new AccessUser(new Employee { EmployeeID = employeeId }, TestDatabase.Start().UsersDefaultProvider);
        }

        /// <summary>The item as a reviewer sees it in a later session.</summary>
        private static AdvancedApproval Review(string employeeId, int approvalKey)
        {
            var user = Reviewer(employeeId);
            var item = new BillingApproval { UserInfo = user, BillingApprovalKey = approvalKey };
            item.LoadByKey().Assert();
            return new AdvancedApproval(new BillingApprovalDetail { UserInfo = user, BillingApproval = item });
        }

        [Fact]
        public void SubmitApprovesWithinTheSubmittersAuthorityAndOtherwiseParksAtTheLevelThatMustAct()
        {
            var user = Switches(true);
            Result result;

            // No workflow: group 1 saves the item as approved.
            Assert.Equal("A1", Submit(user, Type(1), 75m, out result));

            // Walking up: TESTER holds L1 and L2, so L2's limit counts; above that the item waits at L3.
            int walk;
            int scheme = Scheme('H', out walk);
            Level(scheme, 1, 100m, "TESTER");
            Level(scheme, 2, 1000m, "TESTER");
            int top = Level(scheme, 3, 10000m, "BOSS");
            // 80 is within L1's 100 and 500 within L2's 1000; TESTER holds both levels. 5000
            // exceeds both and parks at L3.
            Assert.Equal("A1", Submit(user, walk, 80m, out result));
            Assert.Equal("A1", Submit(user, walk, 500m, out result));
            Assert.Equal("S" + top, Submit(user, walk, 5000m, out result));
            Assert.True(result.IsSuccess);

            // Prompt mode decides the status but saves nothing.
            var prompt = Item(user, walk, 5000m);
            // With true the item gets its status and target level in memory only, and its key
            // stays 0.
            Assert.True(new AdvancedApproval(prompt).Submit(true).IsSuccess);
            Assert.Equal(ApprovalStatus.Submitted, prompt.ApprovalStatus);
            Assert.Equal(top, prompt.TargetLevel.ApprovalLevelKey);
            Assert.Equal(0, prompt.BillingApprovalKey);

            // Direct style checks only the first level: the item goes to the level above it.
            int direct;
            scheme = Scheme('D', out direct);
            Level(scheme, 1, 100m, "TESTER");
            int second = Level(scheme, 2, 1000m, "TESTER");
            // Under style D only L1's 100 is compared, so 500 waits at L2 although TESTER also
            // holds L2.
            Assert.Equal("S" + second, Submit(user, direct, 500m, out result));

            // Co-sign: within the limit the item still waits at the submitter's level.
            int coSign;
            scheme = Scheme('H', out coSign);
            int first = Level(scheme, 1, 1000m, "TESTER,PEER", true);
            // With co-sign required, 500 is within the limit yet the item still waits at L1 for
            // another holder.
            Assert.Equal("S" + first, Submit(user, coSign, 500m, out result));
        }

        [Fact]
        public void SubmitRunsTheEarlyFormulasAndRefusesIneligibleUsersAndMissingAmounts()
        {
            var user = Switches(true);
            int postApprovals = 0;
            // The early rejection formula refuses amounts above 900, and the early approval
            // formula approves amounts below 10.
            EventHandlers.Register(7101, "Large credit", p => ((IBillingApproval)p).ApprovalAmt > 900m);
            EventHandlers.Register(7102, "Small change", p => ((IBillingApproval)p).ApprovalAmt < 10m);
            EventHandlers.Register(7103, "Notify", p => { postApprovals++; return Result.Success; });
            int type;
            int scheme = Scheme('H', out type, 7101, 7102, 1, 7103);
            Level(scheme, 1, 100m, "TESTER");
            Result result;

            // 950 trips the early rejection: nothing is saved and the result carries code 1364895.
            Assert.Equal("", Submit(user, type, 950m, out result));
            Assert.Equal(1364895, result.Code);

            var small = Item(user, type, 5m);
            var approval = new AdvancedApproval(small);
            Assert.True(approval.Submit().IsSuccess);
            // 5 is approved by the early formula even though it is within L1's limit anyway. The
            // post-approval handler runs once.
            Assert.Equal("A1", Saved(small.BillingApprovalKey));
            Assert.Equal(1, postApprovals);
            Assert.Equal("(Approved by Small change rule) ", approval.GetOverridedRuleText());

            // A post-approval formula that fails rolls the approved item back.
            EventHandlers.Register(7104, "Refuse", p => new Result(0, ResultSeverity.Error, "Refused"));
            int refused;
            Level(Scheme('H', out refused, 1, 1, 1, 7104), 1, 100m, "TESTER");
            var refusedItem = Item(user, refused, 50m);
            Assert.Equal("Refused", new AdvancedApproval(refusedItem).Submit().Description);
            // The approval row is gone, so the scalar query finds nothing.
            Assert.Null(TestDatabase.Scalar("SELECT ApprovalStatus FROM CT.BillingApproval WHERE BillingApprovalKey = @p0", refusedItem.BillingApprovalKey));

            // STRANGER holds no level of the scheme.
            Assert.Equal("", Submit(Reviewer("STRANGER"), type, 50m, out result));
            Assert.Equal("The current user is not eligible to act on this approval.", result.Description);
            Assert.Equal("", Submit(user, type, 0m, out result));
            Assert.Equal("The amount to approve is not set.", result.Description);
        }

        [Fact]
        public void ApproveMovesUpTheLevelsAndRejectSendsBackOrEnds()
        {
            var user = Switches(true);
            int postApprovals = 0, postRejections = 0;
            EventHandlers.Register(7201, "Post approval", p => { postApprovals++; return Result.Success; });
            EventHandlers.Register(7202, "Post rejection", p => { postRejections++; return Result.Success; });
            int type;
            int scheme = Scheme('H', out type, 1, 1, 7202, 7201);
            Level(scheme, 1, 100m, "TESTER");
            int middle = Level(scheme, 2, 1000m, "CLERK");
            int top = Level(scheme, 3, 10000m, "BOSS", false, middle);

            // 5000 is above TESTER's 100, so the item waits at the next level, CLERK's.
            var item = Item(user, type, 5000m);
            Assert.True(new AdvancedApproval(item).Submit().IsSuccess);
            int key = item.BillingApprovalKey;
            Assert.Equal("S" + middle, Saved(key));

            Assert.True(Review("CLERK", key).Approve().IsSuccess);
            // CLERK's approval moves it up: status E targeting BOSS's level. CLERK can no longer
            // act on it.
            Assert.Equal("E" + top, Saved(key));
            Assert.Equal("The current user is not eligible to act on this approval.", Review("CLERK", key).Reject().Description);

            // BOSS sends it back to the middle level; approved there again, BOSS gives the final approval.
            Assert.True(Review("BOSS", key).Reject().IsSuccess);
            Assert.Equal("E" + middle, Saved(key));
            Assert.True(Review("CLERK", key).Approve().IsSuccess);
            var boss = Review("BOSS", key);
            Assert.True(boss.Approve().IsSuccess);
            Assert.Equal("A1", Saved(key));
            Assert.Equal(1, postApprovals);
            Assert.Equal("", boss.GetOverridedRuleText());
            // The detail history records each action with the level it was taken at: CLERK E, BOSS
            // R, CLERK E, BOSS A.
            Assert.Equal(string.Format("E{0},R{1},E{0},A{1}", middle, top), TestDatabase.Scalar("SELECT string_agg(ApprovalStatus || ApprovalLevelKey, ',' "
                + "ORDER BY BillingApprovalDetailKey) FROM CT.BillingApprovalDetail WHERE BillingApprovalKey = @p0", key));

            // A rejection at a level whose rejection level is 1 ends the workflow.
            var second = Item(user, type, 500m);
            Assert.True(new AdvancedApproval(second).Submit().IsSuccess);
            Assert.True(Review("CLERK", second.BillingApprovalKey).Reject().IsSuccess);
            Assert.Equal("R1", Saved(second.BillingApprovalKey));
            Assert.Equal(1, postRejections);
        }

        [Fact]
        public void AdvancedApprovalCannotBeCreatedWithBothSwitchesOff()
        {
            var user = Switches(false);
            // With both switches off, the constructor throws before any submit.
            var error = Assert.Throws<Exception>(() => new AdvancedApproval(Item(user, 1, 10m)));
            Assert.StartsWith("Advanced approval is not available", error.Message);
        }
    }
}
