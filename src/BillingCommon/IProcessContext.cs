/*
 * Declares a settable list of context rules and methods that select rules or run them against a
 * context object.
 */
using System;
using System.Collections.Generic;

namespace Welririx.Billing.BillingCommon
{
    public interface IProcessContext
    {
        List<IContextRule> ContextRules { get; set; }
        /// <summary>
        /// T has no constraint, so any class or interface can be given as the type.
        /// </summary>
        IEnumerable<T> GetRulesByType<T>();
        Core.Result ExecuteRulesByType<T>(object context);
        Core.Result ExecuteRules(object context);
        Core.Result ExecuteRules(Predicate<IContextRule> condition, object context);
    }
}
