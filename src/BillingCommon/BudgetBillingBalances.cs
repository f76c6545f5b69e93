/*
 * Carries the budget billing sums of one account as read-only values: the row constructor copies
 * eight named columns into private-set properties, and nothing changes them afterwards, so callers
 * only read them.
 */
using System.Data;
using Welririx.Core;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>
    /// The budget billing sums of one account, as BillingQueryService.BudgetBillingBalances returns
    /// them; all zero when the account has no plan.
    /// </summary>
    public class BudgetBillingBalances
    {
        /// <summary>
        /// Leaves every property at its default, AccountKey 0 and each sum 0m.
        /// </summary>
        public BudgetBillingBalances() { }

        /// <summary>
        /// The row must hold all eight columns named here, since DataRow's indexer throws
        /// ArgumentException for a column it lacks.
        /// </summary>
        public BudgetBillingBalances(DataRow row)
        {
            // The key goes through CastToInt and the sums through ConvertToDecimal.
            AccountKey = Converter.CastToInt(row["AccountKey"]);
            VarianceAmount = Converter.ConvertToDecimal(row["VarianceAmount"]);
            VariantActualTotal = Converter.ConvertToDecimal(row["VariantActualTotal"]);
            VariantBudgetedTotal = Converter.ConvertToDecimal(row["VariantBudgetedTotal"]);
            BudgetedActualTotal = Converter.ConvertToDecimal(row["BudgetedActualTotal"]);
            BudgetedAmount = Converter.ConvertToDecimal(row["BudgetedAmount"]);
            SettlementAmount = Converter.ConvertToDecimal(row["SettlementAmount"]);
            VarianceBalance = Converter.ConvertToDecimal(row["VarianceBalance"]);
        }

        public int AccountKey { get; private set; }
        public decimal VarianceAmount { get; private set; }
        public decimal VariantActualTotal { get; private set; }
        public decimal VariantBudgetedTotal { get; private set; }
        public decimal BudgetedActualTotal { get; private set; }
        public decimal BudgetedAmount { get; private set; }
        public decimal SettlementAmount { get; private set; }
        public decimal VarianceBalance { get; private set; }
    }
}
