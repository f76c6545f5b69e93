/*
 * Billing process contexts are held on a stack so that nested runs can reach both the innermost
 * active context and the outermost one that started them. ProcessContextBase carries a list of
 * rules that callers run against an object, picked by runtime type or by a predicate.
 * BillingProcessContextBase adds a source type and key that are fixed at construction.
 * BillingProcessContextService pushes a context in EnterContext and pops it in ExitContext, and
 * RunInContext pairs the two around a callback. The stack is kept in the static _storage under one
 * constant key and is created on first access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core;
using Welririx.Core.Security;

namespace Welririx.Billing.BillingCommon
{
    [Serializable]
    public abstract class ProcessContextBase : IProcessContext
    {
        public List<IContextRule> ContextRules { get; set; }

        /// <summary>
        /// The filter tests each rule's runtime type and casts the matches. The query is lazy, so
        /// it reflects the contents of ContextRules when it is enumerated, not when this method is
        /// called.
        /// </summary>
        public IEnumerable<T> GetRulesByType<T>()
        {
            return ContextRules
                        .Where(a => a is T)
                        .Select(x => (T)x);
        }

        public Result ExecuteRulesByType<T>(object context)
        {
            return ExecuteRules(a => a is T, context);
        }

        public Result ExecuteRules(object context)
        {
            return ExecuteRules(a => true, context);
        }

        /// <summary>
        /// Rules run in list order. A null condition matches every rule.
        /// </summary>
        public Result ExecuteRules(Predicate<IContextRule> condition, object context)
        {
            Result result = Result.Success;

            foreach (var rule in ContextRules)
                if (condition == null || condition(rule))
                    rule.Run(context);

            return result;
        }

        /// <summary>
        /// The list starts empty so that the enumerating methods never meet a null list. Subclass
        /// constructors such as PaymentReversalContext's run after this one, so the rules they add
        /// land in this list.
        /// </summary>
        public ProcessContextBase()
        {
            ContextRules = new List<IContextRule>();
        }
    }

    [Serializable]
    public abstract class BillingProcessContextBase : ProcessContextBase, IBillingProcessContext
    {
        private readonly BillingSourceType _sourceType;
        public BillingSourceType SourceType { get { return _sourceType; } }

        private readonly int _sourceKey;
        public int SourceKey { get { return _sourceKey; } }

        public BillingProcessContextBase(BillingSourceType sourceType, int sourceKey)
        {
            _sourceType = sourceType;
            _sourceKey = sourceKey;
        }
    }

    [Serializable]
    public class PenaltyRunContext : BillingProcessContextBase
    {
        public PenaltyRunContext(int penaltyRunKey) : base(BillingSourceType.PenaltyRun, penaltyRunKey)
        {
        }
    }

    [Serializable]
    public class ReconcileRunContext:BillingProcessContextBase
    {
        public ReconcileRunContext(int reconcileRunKey) : base(BillingSourceType.ReconcileRun, reconcileRunKey)
        {
        }
    }

    public class BillingProcessContextService
    {
        private const string CurrentBillingProcessKey = "CURRENT_BILLINGPROCESSCONTEXT";

        /// <summary>
        /// Enumerating a Stack yields the most recently pushed item first. FirstOrDefault is
        /// therefore the innermost context and LastOrDefault the first one entered, and both return
        /// null when the stack is empty.
        /// </summary>
        internal class BillingProcessContextManager : Stack<IBillingProcessContext>
        {
            public IBillingProcessContext CurrentProcess
            {
                get
                {
                    return this.FirstOrDefault();
                }
            }

            public IBillingProcessContext EntryProcess
            {
                get
                {
                    return this.LastOrDefault();
                }
            }
        }

        private static ISessionStorage<BillingProcessContextManager> _storage = new SimpleSessionStorage<BillingProcessContextManager>();

        public static bool IsBillingProcessContextAvailable
        {
            get
            {
                return GetContextManager().CurrentProcess != null;
            }
        }

        public static BillingSourceType CurrentSourceType
        {
            get
            {
                var process = GetContextManager().CurrentProcess;

                // With no active context, this returns None, and CurrentSourceKey returns 0,
                // instead of throwing.
                return process == null ? BillingSourceType.None : process.SourceType;
            }
        }

        public static int CurrentSourceKey
        {
            get
            {
                var process = GetContextManager().CurrentProcess;

                return process == null ? 0 : process.SourceKey;
            }
        }

        /// <summary>
        /// Throws NullReferenceException if CurrentBillingProcessContext is not present.
        /// Use IsBillingProcessContextAvailable to make sure context is present before 
        /// using this property.
        /// </summary>
        public static IBillingProcessContext CurrentContext
        {
            get
            {
                var process = GetContextManager().CurrentProcess;

                if(process == null)
                    throw new NullReferenceException("CurrentBillingProcessContext not present when expected.");

                return process;
            }
        }

        /// <summary>
        /// ExitContext sits in finally, so the pushed context is popped even when process throws.
        /// The exception is then folded into the returned Result as an error with code -1 and is
        /// not rethrown.
        /// </summary>
        public static Result RunInContext(IBillingProcessContext context, Func<Result> process)
        {
            var result = Result.Success;

            try
            {
                EnterContext(context);

                result += process();
            }
            catch (Exception ex)
            {
                result += new Result(-1, ResultSeverity.Error, ex);
            }
            finally
            {
                ExitContext();
            }

            return result;
        }

        public static void EnterContext(IBillingProcessContext context)
        {
            // The push happens before logging, so if logging throws, the context is already on the
            // stack and RunInContext's finally still pops it.
            GetContextManager().Push(context);
            ProcessLog.Publish(context, string.Format("Entering billing context for {0} process with batch run key#{1}", context.SourceType, context.SourceKey));
        }

        public static void ExitContext()
        {
            IBillingProcessContext context = GetContextManager().CurrentProcess;
            // On an empty stack nothing is popped, so an extra ExitContext call does nothing.
            if (context != null)
            {
                ProcessLog.Publish(context, string.Format("Exiting billing context for {0} process with batch run key#{1}", context.SourceType, context.SourceKey));
                GetContextManager().Pop();
            }
        }

        public static void EvaluateAllContexts(Action<IBillingProcessContext> action)
        {
            if (IsBillingProcessContextAvailable)
            {
                var manager = GetContextManager();
                // The action sees contexts from the innermost to the outermost.
                foreach (var context in manager)
                {
                    action(context);
                }
            }
        }

        private static BillingProcessContextManager GetContextManager()
        {
            var manager = _storage.Get(CurrentBillingProcessKey);
            
            // The manager is created lazily and stored back, so later calls under the same key
            // share one stack.
            if (manager == null)
            {
                manager = new BillingProcessContextManager();
                _storage.Set(CurrentBillingProcessKey, manager);
            }

            return manager;
        }
    }

    [Serializable]
    public class PaymentReversalContext : BillingProcessContextBase
    {
        public PaymentReversalContext()
            : base(BillingSourceType.None, 0)
        {
            // The rule clears IsInternal only for Reversal transactions and leaves every other
            // type unchanged.
            ContextRules.Add(new TransactionRule(transaction =>
            {
                if (transaction.TransactionType == TransactionType.Reversal)
                    transaction.IsInternal = false;
            }));
        }
    }

    [Serializable]
    public class TransactionRule : IContextRule
    {
        private Action<IBillingTransaction> _rule;

        public TransactionRule(Action<IBillingTransaction> action)
        {
            _rule = action;
        }

        public Result Run(object context)
        {
            // Because of the as-cast, an object that is not an IBillingTransaction reaches the
            // action as null.
            _rule(context as IBillingTransaction);
            
            return Result.Success;
        }
    }
}
