/*
 * Tests the static BillingProcessContextService, whose stack of billing process contexts is shared
 * across the process. RunInContext pushes a context, runs a delegate and pops the context again,
 * even when the delegate throws, in which case it returns a failed Result. EnterContext and
 * ExitContext do the push and the pop by hand. The tests check the current context, source type
 * and key at each depth, the innermost-first order of EvaluateAllContexts, the enter and exit
 * lines written to the billing log, and how a PaymentReversalContext changes transactions handed
 * to its rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class BillingProcessContextTests
    {
        [Fact]
        public void RunInContextNestsContextsAndPublishesEnterAndExitToTheBillingLog()
        {
            // Every test starts with LogDestinationFile logs/Welririx.log, so whichever test creates the
            // (once per process) billing logger, it writes logs/BillingBatchProcessLog.txt; the key is unique.
            TestDatabase.Start();
            int key = new Random().Next(1000, int.MaxValue);
            var outer = new PenaltyRunContext(key);
            // The inner context takes key + 1, so its CurrentSourceKey and its log lines can be
            // told apart from the outer context's.
            var inner = new ReconcileRunContext(key + 1);
            var visited = new List<IBillingProcessContext>();

            IBillingProcessContext afterInner = null;

            Result result = BillingProcessContextService.RunInContext(outer, () =>
            {
                Result innerResult = BillingProcessContextService.RunInContext(inner, () =>
                {
                    Assert.Same(inner, BillingProcessContextService.CurrentContext);
                    Assert.Equal(BillingSourceType.ReconcileRun, BillingProcessContextService.CurrentSourceType);
                    Assert.Equal(key + 1, BillingProcessContextService.CurrentSourceKey);
                    // This is called at depth two, so visited records the inner context before the
                    // outer one, as asserted below.
                    BillingProcessContextService.EvaluateAllContexts(visited.Add);
                    return Result.Success;
                });
                // This is read after the inner RunInContext has returned, to show that the inner
                // context was popped and the outer one is current again.
                afterInner = BillingProcessContextService.CurrentContext;
                return innerResult;
            });

            Assert.True(result.IsSuccess, result.Description);
            Assert.Same(outer, afterInner);
            Assert.Equal(new IBillingProcessContext[] { inner, outer }, visited);
            Assert.False(BillingProcessContextService.IsBillingProcessContextAvailable);

            string log = File.ReadAllText(Path.GetFullPath("logs/BillingBatchProcessLog.txt"));
            string prefix = " WARN [Welririx.Billing] <Welririx.Billing.BillingCommon.";
            // Each search includes the trailing Environment.NewLine, so key 12 cannot match a line
            // for key 123. Because enterOuter must be at least 0 and the chain of comparisons is
            // strict, all four lines must exist and appear in this order: enter outer, enter
            // inner, exit inner, exit outer.
            int enterOuter = log.IndexOf(prefix + "PenaltyRunContext>: Entering billing context for PenaltyRun process with batch run key#" + key + Environment.NewLine);
            int enterInner = log.IndexOf(prefix + "ReconcileRunContext>: Entering billing context for ReconcileRun process with batch run key#" + (key + 1) + Environment.NewLine);
            int exitInner = log.IndexOf(prefix + "ReconcileRunContext>: Exiting billing context for ReconcileRun process with batch run key#" + (key + 1) + Environment.NewLine);
            int exitOuter = log.IndexOf(prefix + "PenaltyRunContext>: Exiting billing context for PenaltyRun process with batch run key#" + key + Environment.NewLine);
            Assert.True(enterOuter >= 0 && enterOuter < enterInner && enterInner < exitInner && exitInner < exitOuter, log);
        }

        [Fact]
        public void EnterAndExitContextKeepAStackAndAFailingProcessStillLeavesItsContext()
        {
            TestDatabase.Start();
            // With no context entered, the source type falls back to None and the key to 0.
            // CurrentContext throws instead of returning null, and ExitContext on the empty stack
            // does not throw.
            Assert.Equal(BillingSourceType.None, BillingProcessContextService.CurrentSourceType);
            Assert.Equal(0, BillingProcessContextService.CurrentSourceKey);
            Assert.Throws<NullReferenceException>(() => BillingProcessContextService.CurrentContext);
            BillingProcessContextService.ExitContext();

            BillingProcessContextService.EnterContext(new PenaltyRunContext(7));
            // The delegate throws, yet RunInContext returns a failed Result that carries the
            // exception message. It pops only its own context, so the PenaltyRunContext entered
            // above is current again.
            Result result = BillingProcessContextService.RunInContext(new ReconcileRunContext(9), () => { throw new InvalidOperationException("run failed"); });
            Assert.True(result.HasFailed);
            Assert.Equal("run failed", result.Description);
            Assert.Equal(BillingSourceType.PenaltyRun, BillingProcessContextService.CurrentSourceType);
            // EnterContext has no matching automatic exit, so this call is what empties the shared
            // stack again.
            BillingProcessContextService.ExitContext();
            Assert.False(BillingProcessContextService.IsBillingProcessContextAvailable);
        }

        [Fact]
        public void PaymentReversalContextMakesOnlyReversalTransactionsNotInternal()
        {
            TestDatabase.Start();
            var reversal = ServerApplication.NewComponent<IAccountTransaction>();
            reversal.TransactionType = TransactionType.Reversal;
            reversal.IsInternal = true;
            var payment = ServerApplication.NewComponent<IAccountTransaction>();
            payment.TransactionType = TransactionType.Payment;
            payment.IsInternal = true;
            var skipped = ServerApplication.NewComponent<IAccountTransaction>();
            skipped.TransactionType = TransactionType.Reversal;
            skipped.IsInternal = true;
            var saved = ServerApplication.NewComponent<IAccountTransaction>();
            saved.TransactionType = TransactionType.Reversal;
            saved.IsInternal = true;
            saved.Amount = 42.50m;

            // Each ExecuteRules overload is tried inside a PaymentReversalContext. The
            // TransactionRule call clears IsInternal on a reversal, the untyped call leaves a
            // payment unchanged, and a filter that accepts no rule leaves even a reversal
            // untouched.
            Result result = BillingProcessContextService.RunInContext(new PaymentReversalContext(), () =>
            {
                Result rules = Result.Success;
                BillingProcessContextService.EvaluateAllContexts(context =>
                {
                    rules += context.ExecuteRulesByType<TransactionRule>(reversal);
                    rules += context.ExecuteRules(payment);
                    rules += context.ExecuteRules(rule => false, skipped);
                });
                // The test expects saved to be stored with InternalFlag N although IsInternal was
                // set to true, because Add runs while the context is entered. Results are combined
                // with +, so a failure at any step fails the whole run.
                return rules + saved.Add();
            });

            Assert.True(result.IsSuccess, result.Description);
            Assert.False(reversal.IsInternal);
            Assert.True(payment.IsInternal);
            Assert.True(skipped.IsInternal);
            Assert.Equal("N", Db.Value("SELECT InternalFlag FROM Billing.AcctTran WHERE TranNo = @p0", saved.TransactionNumber));
        }
    }
}
