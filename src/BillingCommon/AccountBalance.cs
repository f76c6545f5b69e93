/*
 * Builds SQL text that sums account transactions, deposit transactions, payments and pending-state
 * line items into balances, runs it for the user given to the constructor, and turns one-value
 * results into decimals. Most public Get methods pair one Fetch method, which returns query text,
 * with the private GetAccountBalance, which runs it, and GetBalance, which reads the first cell.
 * Fetch methods take the account as an object pasted into the SQL: either a literal key or a
 * column such as OuterAccount.AccountKey. Composite Fetch methods use the column form to nest
 * single-balance queries as correlated scalar columns under one SELECT on BILLING.ACCOUNT. The
 * fields _usesTransactionDate and _includePending carry state from one step of a call to the next,
 * so results on one instance depend on the order in which calls set and reset them.
 */
namespace Welririx.Billing.BillingCommon
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Data;

    using Welririx.Common.BusinessComponent;
    using Welririx.Core.AccessControl;
    using Welririx.Core.Business;
	using Welririx.Core.Data;
	using Welririx.Core.Data.Paging;
	using Welririx.Common.BusinessComponent.BillingEnums;
    using Welririx.Core;
	using Welririx.Core.Data.Provider;
	using Welririx.Core.Data.Provider.Dialect;
	using Welririx.Core.Extensions;
	using Welririx.Core.Security;

	public class AccountBalance
	{
		private const string TABLES_PRODUCT_FAMILY = "Billing";
		/// <summary>
		/// This user supplies the provider and vendor checks and runs every DatabaseOperations
		/// call. The SQL dialect used for the rendered comparisons comes from
		/// UserSecurityService.CurrentUser instead, so the two can differ if the caller passes
		/// another user.
		/// </summary>
		private readonly IAccessUser _accessUser;
		private readonly DBParameterCollection _balanceParameters;
		/// <summary>
		/// False by default. Only the two-argument GetUnpaidDepositAmount turns it on, and only
		/// while its query text is built. FetchUnPaidDepositAmountQuery reads it to decide whether
		/// to keep the LineItem.PendType = 'N' condition.
		/// </summary>
		private bool _includePending;

		/// <summary>
		/// Uses the local time at construction as the as-of date. Balances then include
		/// transactions up to that moment, not up to the time of each later call.
		/// </summary>
		public AccountBalance(IAccessUser accessUser)
			: this(accessUser, DateTime.Now)
		{
		}

        /// <summary>
        /// The function name written before "(SUM(TranAmt), 0.0)" and similar pairs in most
        /// queries, so an empty sum comes back as 0.0 instead of null. The field initializer runs
        /// first. The constructor then sets ISNULL for SQL Server or NVL for Oracle; for any other
        /// vendor the value stays NullDefault.StringDefault.
        /// </summary>
        private readonly string _isNull = NullDefault.StringDefault;
        private bool _usesTransactionDate = true;
        public AccountBalance(IAccessUser accessUser, DateTime transactionDateTime)
		{
			_accessUser = accessUser;

			var balanceParameters = new DBParameterCollection();

			// Bound as DbType.DateTime under the name @TranDate. This is the only placeholder a
			// query run through GetAccountBalance(string) can use.
			balanceParameters.Add(new DBParameter("@TranDate", transactionDateTime, DbType.DateTime));

			_balanceParameters = balanceParameters;

			// The vendor comes from the provider of the user passed in. GetNullCheckClause repeats
			// this mapping for the String.Format template in FetchAccountUnappliedDepositsQuery.
			if (_accessUser.GetProvider().PlatformVendor == PlatformVendor.SqlServer)
			{
				_isNull = "ISNULL";
			}
			else if (_accessUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
			{
				_isNull = "NVL";
			}
		}

        /// <summary>
        /// Sums DepTran rows with the Deposit designator and the PaymentAppliedDeposit or
        /// DepositCharge type. The query has no date filter, so the flag is cleared and rows of any
        /// date count.
        /// </summary>
        public decimal GetDepositDemand(object accountCriteria)
        {
			_usesTransactionDate = false;

            var accountBalance = GetAccountBalance(FetchDepositDemandQuery(accountCriteria));
            return GetBalance(accountBalance);
        }

		public decimal GetPaidDeposit(object accountCriteria)
		{
			_usesTransactionDate = false;

			var accountBalance = GetAccountBalance(FetchPaidDepositBalanceQuery(accountCriteria));
			return GetBalance(accountBalance);
		}

        /// <summary>
        /// Get the unpaid deposit amount
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="includePending"></param>
        /// <returns></returns>
        public decimal GetUnpaidDepositAmount(object accountCriteria, bool includePending)
        {
			// FetchUnPaidDepositAmountQuery filters on TRANDTTM <= @TranDate, so the flag is
			// forced on before the query runs.
			_usesTransactionDate = true;

			// The flag must be set before FetchUnPaidDepositAmountQuery is evaluated as the
			// argument, because the query reads _includePending while its text is built. Resetting
			// it straight after keeps later queries filtered to line items with PendType 'N'. That
			// includes the UnpaidDeposit column of the summary query.
			_includePending = includePending;
            DataSet accountBalance = GetAccountBalance(FetchUnPaidDepositAmountQuery(accountCriteria));
			_includePending = false;

			var unpaidDepositAmount = GetBalance(accountBalance);
			return unpaidDepositAmount;
        }

        /// <summary>
        /// Get the unpaid deposit amount
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <returns></returns>
        public decimal GetUnpaidDepositAmount(object accountCriteria)
        {
			// Uses the same query with _includePending as it stands, which is false outside the
			// other overload. Line items with a pending type other than N are therefore left out.
			_usesTransactionDate = true;

            var accountBalance = GetAccountBalance(FetchUnPaidDepositAmountQuery(accountCriteria));
            var unpaidDepositAmount = GetBalance(accountBalance);
            return unpaidDepositAmount;
        }

        /// <summary>
        /// Get the interest balances
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <returns></returns>
        public decimal GetInterestBalance(object accountCriteria)
        {
            // Deposit-interest rows on non-pending line items, dated up to @TranDate. It does not
            // set the flag; it relies on the flag being true, which GetAccountBalance restores
            // after every date-free run.
            var accountBalance = GetAccountBalance(FetchInterestBalanceQuery(accountCriteria));
            return GetBalance(accountBalance);
        }

		public decimal GetUnbilledDepositBalance(object accountCriteria)
		{
			// Unbilled deposits are the Deposit rows whose LineItemKey is 1. The query has no date
			// filter, so the flag is cleared.
			_usesTransactionDate = false;

            var accountBalance = GetAccountBalance(FetchUnbilledDepositBalanceQuery(accountCriteria));
            return GetBalance(accountBalance);
        }

        public decimal GetPastDueUnpaidDepositBalance(object accountCriteria)
        {
            var accountBalance = GetAccountBalance(FetchPastDueUnpaidDepositBalanceQuery(accountCriteria));
            return GetBalance(accountBalance);
        }

	    public decimal GetCurrentPaidDepositBalance(object accountCriteria)
	    {
			var accountBalance = GetAccountBalance(FetchCurrentPaidDepositBalanceQuery(accountCriteria));
			return GetBalance(accountBalance);
		}

	    /// <summary>
	    /// Every DepositInterest row for the account, of any date. The query text has no parameter,
	    /// so the flag is cleared.
	    /// </summary>
	    public decimal GetDepositInterestBalance(object accountCriteria)
	    {
			_usesTransactionDate = false;

			var accountBalance = GetAccountBalance(FetchDepositInterestBalanceQuery(accountCriteria));
	        return GetBalance(accountBalance);
	    }

	    public decimal GetPastDueDepositInterestBalance(object accountCriteria)
		{
			var accountBalance = GetAccountBalance(FetchPastDueDepositInterestBalanceQuery(accountCriteria));
			return GetBalance(accountBalance);
		}

		public decimal GetCDepositInterestBalance(object accountCriteria)
		{
			var accountBalance = GetAccountBalance(FetchCurrentDepositInterestBalanceQuery(accountCriteria));
	        return GetBalance(accountBalance);
        }

		/// <summary>
		/// Past-due deposits here also require LineItem.PaidStat = 'N', a line-item setup that is
		/// not delinquency exempt, and a non-reversed bill. GetPastDueUnpaidDepositBalance instead
		/// tests PaidStat &lt;&gt; 'Y' and has no exemption filter.
		/// </summary>
		public decimal GetPastDueDepositBalance(object accountCriteria)
		{
			var accountBalance = GetAccountBalance(FetchPastDueDepositBalanceQuery(accountCriteria));
	        return GetBalance(accountBalance);
	    }

		/// <summary>
		/// Returns the whole one-row DataSet of ten columns from
		/// FetchAccountMultipleBalanceQueryForTransfer. RefineDueDate quotes the past-due date
		/// first. A value equal to NullDefault.StringDefault skips that step and is pasted into the
		/// SQL as it stands.
		/// </summary>
		public DataSet GetAccountMultipleBalanceForTransfer(int accountKey, string pastDueDate, int billTypeKey)
        {
			if (pastDueDate != NullDefault.StringDefault)
			{
                pastDueDate = RefineDueDate(pastDueDate);
			}

			var accountBalance = GetAccountBalance(FetchAccountMultipleBalanceQueryForTransfer(accountKey, pastDueDate, billTypeKey));

            return accountBalance;
        }

		public DataSet GetAccountSummaryBalances(int accountKey)
        {
			var accountSummaryBalances = GetAccountBalance(FetchAccountSummaryBalanceQueries(accountKey));

            return accountSummaryBalances;
        }

		public DataSet GetAccountViewAllBalances(int accountKey)
        {
			var viewAllBalances = GetAccountBalance(FetchAccountViewAllBalanceQueries(accountKey));

            return viewAllBalances;
        }

        /// <summary>
        /// Gets the balance of the account
        /// </summary>
        /// <param name="accountCriteria">StringOrBindValue can be of type string,BindValue object</param>
        /// <param name="billTypeKey">int bill type</param>
        /// <returns></returns>
		public decimal GetAccountTotalBalance(object accountCriteria, int billTypeKey)
        {
			// GetBalance reads the single summed column. A billTypeKey of 1 or less leaves the
			// transaction and deposit parts unfiltered by bill type.
			var accountBalance = GetAccountBalance(FetchAccountTotalBalanceQuery(accountCriteria, billTypeKey));

			var totalDue = GetBalance(accountBalance);
			return totalDue;
        }

		public decimal GetUnbilledBalance(object accountCriteria)
		{
			// Unbilled line-item amounts are the AcctTran rows with LineItemKey 1. The query has
			// no date filter, so the flag is cleared. Passing false keeps every designator.
			_usesTransactionDate = false;

			var accountBalance = GetAccountBalance(FetchUnbilledBalanceQuery(accountCriteria, false));
            return GetBalance(accountBalance);
        }

        /// <summary>
        /// When princSurchargeDiscountOnly is true, only the Charge, Discount and Rebate
        /// designators count. The int billTypeKey becomes an int? that always has a value, so the
        /// filter depends only on it being above NullDefault.IntDefault.
        /// </summary>
        public decimal GetCurrentBalance(object accountCriteria, int billTypeKey, bool princSurchargeDiscountOnly)
        {
            var accountBalance = GetAccountBalance(FetchCurrentBalanceQuery(accountCriteria, billTypeKey, princSurchargeDiscountOnly));

            var currentBalance = GetBalance(accountBalance);
	        return currentBalance;
        }

	    /// <summary>
	    /// Same as the three-argument overload with the designator restriction turned off.
	    /// </summary>
	    public decimal GetCurrentBalance(object accountCriteria, int billTypeKey)
	    {
	        var accountBalance = GetAccountBalance(FetchCurrentBalanceQuery(accountCriteria, billTypeKey, false));

	        var currentBalance = GetBalance(accountBalance);
	        return currentBalance;
	    }

		public decimal GetPriorBillAmount(object accountCriteria, int billTypeKey, int? billRunKey, int? batchIdentifier)
		{
			_usesTransactionDate = false;
			var accountBalance = GetAccountBalance(FetchPriorBillAmountQuery(accountCriteria, billTypeKey, billRunKey, batchIdentifier));

			var priorBillBalance = GetBalance(accountBalance);
			return priorBillBalance;
		}

        /// <summary>
        /// Adds unbilled line-item amounts to unbilled deposits. Each inner call clears the flag,
        /// and GetAccountBalance restores it, so the order of the two calls does not affect either
        /// result. The int key is boxed and pasted into each query as a number.
        /// </summary>
        public decimal GetAgingBlockCurrentBalance(int accountKey)
        {
            var lineItemBalance = GetUnbilledBalance(accountKey);
            var depositBalance = GetUnbilledDepositBalance(accountKey);

            var totalCurrentBalance = lineItemBalance + depositBalance;
            return totalCurrentBalance;
        }

        /// <summary>
        /// Gets the balance for this bill
        /// </summary>
        /// <param name="billKey"></param>
        /// <returns></returns>
        public decimal GetUnpaidBillBalance(int billKey)
        {
            // Runs through DatabaseOperations directly rather than GetAccountBalance. No
            // parameters are bound and _usesTransactionDate is not read, which matches a query
            // with no placeholders.
            var data = new DataSet();
            var balanceQuery = FetchUnPaidBillBalanceQuery(billKey);

            DatabaseOperations.ExecuteSelectQuery(balanceQuery, _accessUser, ref data);

            var billBalance = GetBalance(data);
            return billBalance;
        }

        /// <summary>
        /// Gets the balance for the LineItem
        /// </summary>
        /// <param name="lineItem">LineItem object</param>
        /// <returns></returns>
        public decimal GetUnpaidLineItemBalance(ILineItem lineItem)
        {
            var data = new DataSet();
            
            var strBalanceQuery = NullDefault.StringDefault;
            // Deposit line items keep their transactions in DepTran and the others in AcctTran, so
            // the setup's IsDeposit flag chooses the table. Both queries use @LineItemKey, which
            // is bound below.
            if (lineItem.LineItemSetup.IsDeposit)
            {
                strBalanceQuery = FetchDepositUnPaidLineItemBalanceQuery();
            }
            else
            {
                strBalanceQuery = FetchUnPaidLineItemBalanceQuery();
            }
            DBParameterCollection dbParameters = new DBParameterCollection();
            // Bound as Int64 for this one call; the shared _balanceParameters is not used, so
            // @TranDate is not available to these queries.
            dbParameters.Add(new DBParameter("@LineItemKey", lineItem.LineItemKey, DbType.Int64));
            DatabaseOperations.ExecuteSelectQuery(strBalanceQuery, dbParameters, _accessUser, ref data);

            var lineItemBalance = GetBalance(data);
            return lineItemBalance;
        }

		/// <summary>
		/// Gets the Penalty Balance due for the account
		/// </summary>
		/// <param name="accountCriteria"></param>
		/// <param name="billTypeKey"></param>
		/// <param name="delinquentRequested"></param>
		/// <returns></returns>
		public decimal GetPenaltyBalance(object accountCriteria, int billTypeKey, bool delinquentRequested)
        {
            // Penalty is the sum of the LateFee and FinanceCharge designators. When
            // delinquentRequested is true, only bills due before @TranDate count. This overload
            // keeps bill 1 out through the three-argument Fetch overload.
            var accountBalance = GetAccountBalance(FetchPenaltyBalanceQuery(accountCriteria, billTypeKey, delinquentRequested));

            var penaltyBalance = GetBalance(accountBalance);
            return penaltyBalance;
        }

        /// <summary>
        /// Gets the Adjustment Balance due for the account
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="billTypeKey"></param>
        /// <param name="delinquentRequested"></param>
        /// <param name="excludeUnbilled"></param>
        /// <returns></returns>
        public decimal GetAdjustmentBalance(object accountCriteria, int billTypeKey, bool delinquentRequested, bool excludeUnbilled)
        {
            // Sums the Adjustment designator with the same bill-type and due-date options as the
            // penalty query. Here the caller decides whether bill 1 is excluded.
            var accountBalance = GetAccountBalance(FetchAdjustmentBalanceQuery(accountCriteria, billTypeKey, delinquentRequested, excludeUnbilled));

            var adjustmentBalance = GetBalance(accountBalance);
            return adjustmentBalance;
        }

		public decimal GetOverPaymentBalance(object accountCriteria, int billTypeKey)
		{
			// Always asks for all matching payments, not only those tied to bills due before
			// @TranDate.
			return GetOverPaymentBalance(accountCriteria, billTypeKey, false);
		}

        /// <summary>
        /// Gets the payment balance for the account billtype
        /// </summary>
        /// <param name="accountCriteria">St</param>
        /// <param name="billTypeKey"></param>
        /// <param name="isDelinquentRequested"></param>
        /// <returns></returns>
        private decimal GetOverPaymentBalance(object accountCriteria, int billTypeKey, bool isDelinquentRequested)
        {
            // Passing true makes FetchOverPaymentBalanceQuery join LineItem and Bill so it can
            // test BillInner.DueDate; false keeps the query on Payment and AcctTran only.
            var accountBalance = GetAccountBalance(FetchOverPaymentBalanceQuery(accountCriteria, billTypeKey, isDelinquentRequested));

            var overPaymentBalance = GetBalance(accountBalance);
            return overPaymentBalance;
        }

        /// <summary>
        /// Gets the delinquent balance for the billtype
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="billTypeKey"></param>
        /// <returns></returns>
        public decimal GetDelinquentBalance(object accountCriteria, object billTypeKey)
        {
            // billTypeKey is an object because FetchDelinquentBalanceQuery pastes it as text.
            // Null, an empty string, 0 or 1 apply no bill-type filter.
            var accountBalance = GetAccountBalance(FetchDelinquentBalanceQuery(accountCriteria, billTypeKey));

            var delinquentBalance = GetBalance(accountBalance);
            return delinquentBalance;
        }

        /// <summary>
        /// Gets the delinquent balance for the account
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <returns></returns>
        public decimal GetDelinquentBalance(object accountCriteria)
        {
            // Uses the overload with a null bill type, so the delinquent balance covers every bill
            // type of the account.
            var accountBalance = GetAccountBalance(FetchDelinquentBalanceQuery(accountCriteria));

            var delinquentBalance = GetBalance(accountBalance);
            return delinquentBalance;
        }

        /// <summary>
        /// Get all qualifying the delinquent accounts
        /// </summary>              
        public DataSet GetDelinquentQualifyingAccount()
        {
			// Logs an information entry before the query, so each load of delinquent accounts
			// leaves a trace even if the query then fails.
			LogEntry.Write("LoadDelinquentAccounts", ResultSeverity.Information, DebugLevel.Production, "Fetching Delinquent Qualifying Accounts.");

            // Returns one row per account and delinquency record. The DELINQUENTBALANCE column
            // compares DelinquentDate with @TranDate, so the query needs the binding and does not
            // clear the flag.
            return GetAccountBalance(FetchDelinquentQualifyingAccountQuery());
        }

		public decimal GetPastDueBalance(int accountKey, int? billTypeKey, bool principalSurchargeDiscountOnly)
		{
			// The bill-type filter applies only above 1, so null or 1 sums every bill type. When
			// principalSurchargeDiscountOnly is true, only Charge, Discount and Rebate count.
			var accountBalance = GetAccountBalance(FetchPastDueBalanceQuery(accountKey, billTypeKey, principalSurchargeDiscountOnly));

			var pastDueBalance = GetBalance(accountBalance);
			return pastDueBalance;
		}

		public decimal GetPastDueBalance(int accountKey, int? billTypeKey)
		{
			// Chains to the full overload with every designator kept.
			return GetPastDueBalance(accountKey, billTypeKey, false);
		}

        public decimal GetPastDueBalance(int accountKey)
        {
            // Past due across all bill types and all designators.
            return GetPastDueBalance(accountKey, null);
        }

        /// <summary>
        /// Function GetAccountLineItemPendingStateMultipleBalances get the balances of different pending states of lineitems for an Account
        /// Function GetLineItemPendingBalance gets the pending balances for a particular pending state for an Account
        /// Function GetUnPaidBalanceForPendingLineItems gets the balance for all delinquqent,unpaid lineitems
        /// Function FetchPastDueBalanceForPendStateLineItems gets the past due balance for all delinquent,unpaid lineitems
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="lineItemPendingStates"></param>
        /// <param name="accountKey"></param>
        /// <returns></returns>
        public DataSet GetAccountLineItemPendingStateMultipleBalances(object accountCriteria, Dictionary<LineItemPendingStatus, ArrayList> lineItemPendingStates, int accountKey)
        {
            // The query text is built before the flag is cleared. That order is harmless, because
            // only GetAccountBalance reads the flag, and none of the pending sub-queries use
            // @TranDate.
            var balancesQuery = new StringBuilder();
            var balanceQuery = FetchAccountLineItemPendingStateMultipleBalancesQuery(accountCriteria, lineItemPendingStates);

			_usesTransactionDate = false;

            balancesQuery.Append("SELECT ");
            balancesQuery.Append(balanceQuery);
            // The outer SELECT reads BILLING.ACCOUNT for the one key so that the seven scalar
            // sub-queries form one row. An unknown key gives a DataSet with no rows.
            balancesQuery.Append(" FROM BILLING.ACCOUNT ACCOUNT WHERE ACCOUNT.ACCOUNTKEY = " + accountKey);

            return GetAccountBalance(balancesQuery.ToString());
        }

        /// <summary>
        /// The pending-state keys in lineItemPendStateKeys become an IN list of
        /// LINEITEMPENDINGSTATESKEY values. Because PendingStatus is passed on, a status other than
        /// Normal also requires LineItem.PENDTYPE to match it.
        /// </summary>
        public decimal GetLineItemPendingBalance(object accountCriteria, ArrayList lineItemPendStatesKey, int accountKey, LineItemPendingStatus PendingStatus)
        {
			_usesTransactionDate = false;

            var pendingBalance = new StringBuilder();

            pendingBalance.Append("SELECT (");
            // excludeDelinquentExempt is false here, so delinquency-exempt setups are included.
            // The Collections and lien columns of the multiple-balance query exclude them.
            pendingBalance.Append(FetchLineItemsLatestPendingBalanceQuery(accountCriteria, lineItemPendStatesKey, false, PendingStatus));
            pendingBalance.Append(") AS PendingBalance FROM BILLING.ACCOUNT ACCOUNT WHERE ACCOUNT.ACCOUNTKEY = " + accountKey);
            var accountBalance = GetAccountBalance(pendingBalance.ToString());
            return GetBalance(accountBalance);
        }

        /// <summary>
        /// Despite its name, pendingLineItemsKey holds line item keys: the query compares them with
        /// AcctTran.LineItemkey. A null list makes the query pick line items by their pending type
        /// instead.
        /// </summary>
        public decimal GetUnPaidBalanceForPendingLineItems(object accountCriteria, int? billTypeKey, ArrayList pendingLineItemsKey)
        {
			_usesTransactionDate = false;

            var accountBalance = GetAccountBalance(FetchUnPaidBalanceForPendingLineItemsQuery(accountCriteria, billTypeKey, pendingLineItemsKey));
            return GetBalance(accountBalance);
        }

        public decimal FetchPastDueBalanceForPendStateLineItems(object accountCriteria, ArrayList pendingLineItemsKey)
        {
            var accountBalance = GetAccountBalance(FetchPastDueBalanceForPendStateLineItemsQuery(accountCriteria, pendingLineItemsKey));
            return GetBalance(accountBalance);
        }

		/// <summary>
		/// delinquentDate becomes SQL text in the DueDate comparison. RefineDueDate quotes a plain
		/// value and leaves text that starts with ( or ' as it is.
		/// </summary>
		public decimal GetCurrentUnpaidBalanceForTransfer(object accountCriteria, string delinquentDate, int billTypeKey, bool isPropertyBased)
		{
			if (delinquentDate != NullDefault.StringDefault)
			{
                delinquentDate = RefineDueDate(delinquentDate);
			}

			var accountBalance = GetAccountBalance(FetchCurrentUnpaidBalanceQueryForTransfer(accountCriteria, delinquentDate, billTypeKey, isPropertyBased));

			return GetBalance(accountBalance);
		}

		public decimal GetOneOffChargeBalanceForTransfer(object accountCriteria, bool isPropertyBased)
		{
			// Sums one-off charges not yet on a line item, for either the property-based or the
			// other setups, dated up to @TranDate.
			var accountBalance = GetAccountBalance(FetchOneOffChargeBalanceQueryForTransfer(accountCriteria, isPropertyBased));
			return GetBalance(accountBalance);
		}

		public decimal GetApplicationFeeBalanceForTransfer(object accountCriteria, bool isPropertyBased)
		{
			// Unlike the multiple-balance query, this runs the application-fee query without
			// checking the CDR Billing license.
			var accountBalance = GetAccountBalance(FetchApplicationFeeBalanceQueryForTransfer(accountCriteria, isPropertyBased));
			return GetBalance(accountBalance);
		}

        public decimal GetPenaltyBalanceForTransfer(object accountCriteria, int billTypeKey, bool isPropertyBased)
        {
            // Penalty for transfer is split by the setup's property-based flag. It has no
            // reverse-flag or delinquency-exempt condition.
            var accountBalance = GetAccountBalance(FetchPenaltyBalanceQueryForTransfer(accountCriteria, billTypeKey, isPropertyBased));

            return GetBalance(accountBalance);
        }

		/// <summary>
		/// pastDueDate is handled like delinquentDate in GetCurrentUnpaidBalanceForTransfer: quoted
		/// unless it already starts with ( or ', and left untouched when it equals
		/// NullDefault.StringDefault.
		/// </summary>
		public decimal GetPastDueBalanceForTransfer(object accountCriteria, string pastDueDate, int billTypeKey, bool isPropertyBased)
		{
			if (pastDueDate != NullDefault.StringDefault)
			{
                pastDueDate = RefineDueDate(pastDueDate);
			}

			var accountBalance = GetAccountBalance(FetchPastDueBalanceQueryForTransfer(accountCriteria, pastDueDate, billTypeKey, isPropertyBased));

			return GetBalance(accountBalance);
		}

		public Result GetBudgetBillingBalancesForAccount(IAccount account, out BudgetBillingBalances balances)
		{
			var parameters = new DBParameterCollection();
			// The key is bound as Int32 and referred to by name in the criteria, so no value is
			// pasted into the SQL text here.
			parameters.Add(new DBParameter("@AccountKey", account.AccountKey, DbType.Int32));

			// Every criteria string starts with AND because the query service template already has
			// a WHERE clause before its slot.
			var criteria = " AND BBP.AccountKey=@AccountKey ";

			return GetBudgetBillingBalances(criteria, parameters, out balances);
		}

		public Result GetBudgetBillingBalancesForPlan(int budgetBillingPlanKey, DateTime startDate, DateTime endDate, out BudgetBillingBalances balances)
		{
			var parameters = new DBParameterCollection();
			parameters.Add(new DBParameter("@BudgetBillingPlanKey", budgetBillingPlanKey, DbType.Int32));
			parameters.Add(new DBParameter("@PlanYearStart", startDate, DbType.DateTime));
			parameters.Add(new DBParameter("@PlanYearEnd", endDate, DbType.DateTime));

			// The plan year includes bills whose BillPerToDate is on or after the start and before
			// the end. Two plan years that share a boundary date therefore never both count the
			// same bill.
			var criteria = " AND BBP.BudgetBillingPlanKey=@BudgetBillingPlanKey\r\nAND @PlanYearStart <= B.BillPerToDate  \r\nAND @PlanYearEnd > B.BillPerToDate ";
			return GetBudgetBillingBalances(criteria, parameters, out balances);
		}

		public Result GetBudgetBillingBalancesForBillType(int accountKey, int billTypeKey, out BudgetBillingBalances balances)
		{
			var parameters = new DBParameterCollection();
			parameters.Add(new DBParameter("@AccountKey", accountKey, DbType.Int32));
			parameters.Add(new DBParameter("@BillTypeKey", billTypeKey, DbType.Int32));

			// Narrows the plan rows to one account and one bill type, both bound as Int32
			// parameters.
			var criteria = " AND BBP.AccountKey=@AccountKey AND BBP.BillTypeKey=@BillTypeKey ";

			return GetBudgetBillingBalances(criteria, parameters, out balances);
		}

		/// <summary>
		/// Get balances for Budget Billing Plans
		/// </summary>
		/// <param name="criteria">Additional SQL Criteria For Query</param>
		/// <param name="parameters">Query Parameters</param>
		/// <param name="balances">Balances Out</param>
		/// <returns>Result</returns>
		public Result GetBudgetBillingBalances(string criteria, DBParameterCollection parameters, out BudgetBillingBalances balances)
		{
			var balancesDs = new DataSet();

			// The billing query service is resolved for the user's default provider, so the
			// BudgetBillingBalances template matches that vendor's SQL.
			var queryService = QueryService.ResolveFor<BillingQueryService>(_accessUser.UsersDefaultProvider);

			// string.Format puts criteria at the {0} position of the template. Any brace inside
			// criteria would be read as a format item.
			var result = DatabaseOperations.ExecuteSelectQuery(string.Format(queryService.BudgetBillingBalances, criteria), parameters, _accessUser, ref balancesDs);

			// On failure or an empty result, balances gets a default-constructed
			// BudgetBillingBalances rather than null. Callers must therefore read the returned
			// Result to tell a failed query from an empty one.
			balances = result.IsSuccess && balancesDs.HasRows()
				? new BudgetBillingBalances(balancesDs.Tables[0].Rows[0])
				: new BudgetBillingBalances();

			return result;
		}

        /// <summary>
        /// Fetches the Account Multiple Balances.
        /// </summary>
        /// <param name="accountCriteria">SQL fragment to select the account</param>
        /// <param name="lineItemPendingStates">LineItem Pending States</param>
        /// <returns></returns>
        public string FetchAccountLineItemPendingStateMultipleBalancesQuery(object accountCriteria, Dictionary<LineItemPendingStatus, ArrayList> lineItemPendingStates)
        {
            var result = Result.Success;
            var balanceQuery = new StringBuilder();

            try
            {
                var CollectionsLIKeys = new ArrayList();
                var AddressLienLIKeys = new ArrayList();
                var ParcelLienLIKeys = new ArrayList();
                var BankruptcyLIKeys = new ArrayList();
                var PaymentArrangementLIKeys = new ArrayList();
                var DisputeLIKeys = new ArrayList();
                var VariantLIKeys = new ArrayList();

                // Collections Pending Balance
                if (lineItemPendingStates.TryGetValue(LineItemPendingStatus.Collections, out CollectionsLIKeys))
                {
                    // Collections and the two lien statuses pass excludeDelinquentExempt true,
                    // which drops line items whose setup is delinquency exempt. Bankruptcy,
                    // payment arrangement, variant and dispute pass false.
                    balanceQuery.Append(" ( " + FetchLineItemsLatestPendingBalanceQuery(accountCriteria, CollectionsLIKeys, true, LineItemPendingStatus.Collections) + " ) AS CollectionsBalance, ");
                }
                else
                {
                    balanceQuery.Append(" (0.00) AS CollectionsBalance, ");
                }
                // Address Lien Pending Balance
                if (lineItemPendingStates.TryGetValue(LineItemPendingStatus.AddressLien, out AddressLienLIKeys))
                {
                    balanceQuery.Append(" ( " + FetchLineItemsLatestPendingBalanceQuery(accountCriteria, AddressLienLIKeys, true, LineItemPendingStatus.AddressLien) + " ) AS AddressLienBalance, ");
                }
                else
                {
                    balanceQuery.Append(" (0.00) AS AddressLienBalance, ");
                }
                // Parcel Lien Pending Balance
                if (lineItemPendingStates.TryGetValue(LineItemPendingStatus.ParcelLien, out ParcelLienLIKeys))
                {
                    balanceQuery.Append(" ( " + FetchLineItemsLatestPendingBalanceQuery(accountCriteria, ParcelLienLIKeys, true, LineItemPendingStatus.ParcelLien) + " ) AS ParcelLienBalance, ");
                }
                else
                {
                    balanceQuery.Append(" (0.00) AS ParcelLienBalance, ");
                }
                // Bankruptcy Pending Balance
                if (lineItemPendingStates.TryGetValue(LineItemPendingStatus.Bankruptcy, out BankruptcyLIKeys))
                {
                    balanceQuery.Append(" ( " + FetchLineItemsLatestPendingBalanceQuery(accountCriteria, BankruptcyLIKeys, false, LineItemPendingStatus.Bankruptcy) + " ) AS BankruptcyBalance, ");
                }
                else
                {
                    balanceQuery.Append(" (0.00) AS BankruptcyBalance, ");
                }
                // Payment Arrangement Pending Balance
                if (lineItemPendingStates.TryGetValue(LineItemPendingStatus.PaymentArrangement, out PaymentArrangementLIKeys))
                {
                    balanceQuery.Append(" ( " + FetchLineItemsLatestPendingBalanceQuery(accountCriteria, PaymentArrangementLIKeys, false, LineItemPendingStatus.PaymentArrangement) + " ) AS ArrangementBalance, ");
                }
                else
                {
                    balanceQuery.Append(" (0.00) AS ArrangementBalance, ");
                }
                // Variant Pending Balance
                if (lineItemPendingStates.TryGetValue(LineItemPendingStatus.Variant, out VariantLIKeys))
                {
                    balanceQuery.Append(" ( " + FetchLineItemsLatestPendingBalanceQuery(accountCriteria, VariantLIKeys, false, LineItemPendingStatus.Variant) + " ) AS VariantBalance, ");
                }
                else
                {
                    balanceQuery.Append(" (0.00) AS VariantBalance, ");
                }
                // Dispute Pending Balance
                if (lineItemPendingStates.TryGetValue(LineItemPendingStatus.Dispute, out DisputeLIKeys))
                {
                    // The last column has no trailing comma, because callers append " FROM ..."
                    // straight after this list.
                    balanceQuery.Append(" ( " + FetchLineItemsLatestPendingBalanceQuery(accountCriteria, DisputeLIKeys, false, LineItemPendingStatus.Dispute) + " ) AS DisputeBalance ");
                }
                else
                {
                    balanceQuery.Append(" (0.00) AS DisputeBalance ");
                }
            }
            catch (Exception ex)
            {
                result += new Result(2518997L, ResultSeverity.Error, ex.Message, ex);
            }

            return balanceQuery.ToString();
        }

		/// <summary>
		/// Fetches the account balance for transfer
		/// </summary>
		/// <param name="accountKey">account Key</param>
		/// <param name="pastDueDate">PastDue Date</param>
		/// <param name="billTypeKey">Bill Type key</param>
		/// <returns>sql string</returns>
		public string FetchAccountMultipleBalanceQueryForTransfer(int accountKey, string pastDueDate, int billTypeKey)
		{
			var resultString = NullDefault.StringDefault;

			var balanceQuery = new StringBuilder();

			// Each transfer balance appears twice, once per isPropertyBased value. Every sub-query
			// is correlated to OUTERACCOUNT.AccountKey, so the outer account row supplies the key.
			balanceQuery.Append(" ( " + FetchCurrentUnpaidBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", pastDueDate, billTypeKey, true) + " ) AS PropertyBasedCurrentUnpaid, ");
			balanceQuery.Append(" ( " + FetchCurrentUnpaidBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", pastDueDate, billTypeKey, false) + " ) AS NonPropertyBasedCurrentUnpaid, ");

			balanceQuery.Append(" ( " + FetchPastDueBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", pastDueDate, billTypeKey, true) + " ) AS PropertyBasedPastDue, ");
			balanceQuery.Append(" ( " + FetchPastDueBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", pastDueDate, billTypeKey, false) + " ) AS NonPropertyBasedPastDue, ");

			balanceQuery.Append(" ( " + FetchPenaltyBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", billTypeKey, true) + " ) AS PropertyBasedPenalty, ");
			balanceQuery.Append(" ( " + FetchPenaltyBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", billTypeKey, false) + " ) AS NonPropertyBasedPenalty, ");

			balanceQuery.Append(" ( " + FetchOneOffChargeBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", true) + " ) AS PropertyBasedOneOffCharge, ");
			balanceQuery.Append(" ( " + FetchOneOffChargeBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", false) + " ) AS NonPropertyBasedOneOffCharge, ");

			// The application-fee columns read CDR tables, so they are only queried when this
			// license check passes. Otherwise the constant 0.0 columns keep the same names, and
			// readers of the DataSet see ten columns either way.
			if (_accessUser.HasPurchasedServerLicense("CDR Billing"))
			{
				balanceQuery.Append(" ( " + FetchApplicationFeeBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", true) + " ) AS PropertyBasedAPFEE, ");
				balanceQuery.Append(" ( " + FetchApplicationFeeBalanceQueryForTransfer("OUTERACCOUNT.AccountKey", false) + " ) AS NonPropertyBasedAPFEE ");
			}
			else
			{
				balanceQuery.Append(" 0.0 AS PropertyBasedAPFEE, ");
				balanceQuery.Append(" 0.0 AS NonPropertyBasedAPFEE ");
			}

			// accountKey is an int pasted as text, so the outer filter is a numeric literal and
			// the sub-queries read their key from OUTERACCOUNT.
			resultString = "SELECT " + balanceQuery + " FROM BILLING.ACCOUNT OUTERACCOUNT WHERE OUTERACCOUNT.ACCOUNTKEY = " + accountKey;

			return resultString;
		}

        public string FetchAccountSummaryBalanceQueries(int accountKey)
        {
            var balanceQuery = new StringBuilder();
            var resultString = NullDefault.StringDefault;

            // A null bill type with false means all bill types and all designators for the
            // current, past-due and unbilled line-item balances.
            balanceQuery.Append(" ( " + FetchCurrentBalanceQuery("OuterAccount.AccountKey", null, false) + " ) AS CurrentDue, ");
            balanceQuery.Append(" ( " + FetchPastDueBalanceQuery("OuterAccount.AccountKey", null, false) + " ) AS PastDue, ");
            balanceQuery.Append(" ( " + FetchUnbilledBalanceQuery("OuterAccount.AccountKey", false) + " ) AS Unbilled, ");

            // The deposit columns reuse the single-balance queries. UnpaidDeposit reads
            // _includePending, which is false here unless the pending overload of
            // GetUnpaidDepositAmount is building its query at the same moment.
            balanceQuery.Append(" ( " + FetchUnPaidDepositAmountQuery("OUTERACCOUNT.AccountKey") + " ) AS UnpaidDeposit, ");
            balanceQuery.Append(" ( " + FetchPastDueUnpaidDepositBalanceQuery("OUTERACCOUNT.AccountKey") + " ) AS PastDueUnpaidDeposit, ");

            balanceQuery.Append(" ( " + FetchPaidDepositBalanceQuery("OUTERACCOUNT.AccountKey") + " ) AS PaidDeposit, ");
			balanceQuery.Append(" ( " + FetchDepositInterestBalanceQuery("OUTERACCOUNT.AccountKey") + " ) AS DepositInterest, ");

            // Null key lists make both pending sub-queries select line items by PendType instead
            // of by key. The pending balance also gets a null bill type, so it joins Bill without
            // filtering on it.
            balanceQuery.Append(" ( " + FetchPastDueBalanceForPendStateLineItemsQuery("OUTERACCOUNT.AccountKey", null) + " ) AS PastDuePendStateBalance, ");
            balanceQuery.Append(" ( " + FetchUnPaidBalanceForPendingLineItemsQuery("OUTERACCOUNT.AccountKey", null,null) + " ) AS PendingBalance ");

            resultString = "SELECT " + balanceQuery + " FROM BILLING.ACCOUNT OuterAccount WHERE OuterAccount.ACCOUNTKEY = " + accountKey;

            return resultString;
        }

        public string FetchAccountViewAllBalanceQueries(int accountKey)
        {
            var balanceQuery = new StringBuilder();
            var resultString = NullDefault.StringDefault;

            // The principal-only variants (Charge, Discount and Rebate, plus LateFee for unbilled)
            // come first. Penalty goes through the three-argument overload, which excludes bill 1,
            // while Adjustment passes excludeUnbilled false and keeps it.
            balanceQuery.Append(" ( " + FetchPastDueBalanceQuery("OuterAccount.AccountKey", null, true) + " ) AS PastDuePrincSurcharge, ");
            balanceQuery.Append(" ( " + FetchCurrentBalanceQuery("OuterAccount.AccountKey", null, true) + " ) AS CurrentPrincSurcharge, ");
            balanceQuery.Append(" ( " + FetchUnbilledBalanceQuery("OuterAccount.AccountKey", true) + " ) AS UnbilledPrincSurcharge, ");
            balanceQuery.Append(" ( " + FetchPenaltyBalanceQuery("OuterAccount.AccountKey", null, false) + " ) AS Penalty, ");
            balanceQuery.Append(" ( " + FetchAdjustmentBalanceQuery("OuterAccount.AccountKey", null, false, false) + " ) AS Adjustment, ");
            balanceQuery.Append(" ( " + FetchOverPaymentBalanceQuery("OuterAccount.AccountKey", null) + " ) AS OverPayment ");

            resultString = "SELECT " + balanceQuery + " FROM BILLING.ACCOUNT OuterAccount WHERE OuterAccount.ACCOUNTKEY = " + accountKey;

            return resultString;
        }

        /// <summary>
        /// The total is three scalar sub-queries added together in the SELECT list of a one-row
        /// query on Billing.Account: line-item transactions, then overpayments, then deposit
        /// transactions. For example, 120.00 of charges, -20.00 of payments and 50.00 of deposits
        /// give 150.00.
        /// </summary>
        public string FetchAccountTotalBalanceQuery(object accountCriteria, int billTypeKey)
        {
            var balanceQuery = new StringBuilder();
            
            balanceQuery.Append(" SELECT ");
            // Account transactions are dated by AcctTran.TranDate against @TranDate and correlated
            // to the outer Account alias.
            balanceQuery.Append(" ( SELECT " + _isNull + "(SUM(AcctTran.TranAmt), 0.0)");
            balanceQuery.Append(" FROM Billing.AcctTran AcctTran LEFT JOIN Billing.LineItem LineItem ON ( AcctTran.LineItemKey = LineItem.LineItemKey )");
            balanceQuery.Append(" LEFT JOIN Billing.Bill BillInner ON ( BillInner.BillKey = LineItem.BillKey )");
            balanceQuery.Append(" WHERE AcctTran.AccountKey = Account.AccountKey");
            balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");

            // The dialect comes from UserSecurityService.CurrentUser, not from _accessUser. It
            // renders the flag comparisons in the form that vendor needs.
            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));
            // In this method, bill type 1 or less means no bill-type filter on the transaction
            // part. The deposit part below uses the same rule.
            if (billTypeKey > 1)
            {
                balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);
            }
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));
            balanceQuery.Append(" ) ");
            balanceQuery.Append(" + ");
            // The overpayment sub-query receives accountCriteria itself, not the
            // Account.AccountKey correlation. accountCriteria must therefore make sense inside a
            // nested sub-query as well as in the outer WHERE.
            balanceQuery.Append(" ( " + FetchOverPaymentBalanceQuery(accountCriteria, billTypeKey) + " ) ");
            balanceQuery.Append(" + ");
            balanceQuery.Append(" ( SELECT " + _isNull + "(SUM(DepTran.TranAmt), 0.0)");
            balanceQuery.Append(" FROM Billing.DepTran DepTran LEFT JOIN Billing.LineItem LineItem ON ( DepTran.LineItemKey = LineItem.LineItemKey )");
            balanceQuery.Append(" LEFT JOIN Billing.Bill BillInner ON ( BillInner.BillKey = LineItem.BillKey )");
            balanceQuery.Append(" WHERE DepTran.AccountKey = Account.AccountKey");
            // Enum.Parse of a member's own name returns that member, so this evaluates to the
            // integer value of TransactionDesignator.Deposit. The same pattern builds every
            // designator and type list in this class.
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Deposit + ""));
            // Deposits are dated by DepTran.TranDttm, not by a TranDate column, so both date
            // columns are compared with the same @TranDate.
            balanceQuery.Append(" AND DepTran.TranDttm <= @TranDate");
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));
            if (billTypeKey > 1)
            {
                balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);
            }
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));
            balanceQuery.Append(" )");

            balanceQuery.Append(" FROM Billing.Account Account");
            // accountCriteria becomes the outer row filter. A literal key gives at most one row,
            // which is what GetBalance expects.
            balanceQuery.Append(" WHERE Account.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the queries (for Oracle and MSSql) to update the Bills's balance, prior bill amount,
        /// bill over amount, bill due date etc
        /// </summary>
        /// <param name="tranDate"></param>
        /// <param name="billTypeKeys"></param>
        /// <param name="batchIdentifier"></param>
        /// <param name="billRunKey"></param>
        /// <returns></returns>
        public DBStmtAndAll[] FetchUpdateBillBalanceQueries(DateTime tranDate, List<int> billTypeKeys, int batchIdentifier, int billRunKey)
        {
            // Resolved without a provider argument, unlike GetBudgetBillingBalances, which passes
            // the user's default provider.
            var queryService = QueryService.ResolveFor<BillingQueryService>();

            // The array holds, in order: the over-amount statement once, a due-date statement per
            // bill type, every UpdateBillAmountQuery entry per bill type, the final balance once,
            // and a previous-bill-amount statement per bill type. With 2 bill types and 3 amount
            // queries that is 1 + 2 + 6 + 1 + 2 = 12 statements.
            var billBalanceQueries = new List<DBStmtAndAll>();

            // over amount query
            var overAmtStmt = new DBStmtAndAll(queryService.UpdateOverAmtQuery);
            overAmtStmt.AddParameter("@TranDate", tranDate);
            overAmtStmt.AddParameter("@BillRunKey", billRunKey);
            overAmtStmt.AddParameter("@BatchIdentifier", batchIdentifier);
            billBalanceQueries.Add(overAmtStmt);

            // due date query
            foreach (var billTypeKey in billTypeKeys)
            {
                // Each bill type gets its own due-date statement. ReverseFlag and PendType are
                // bound as the fixed value "N" rather than rendered inline.
                var dueDateStmt = new DBStmtAndAll(queryService.UpdateDepDueQuery);
                dueDateStmt.AddParameter("@ReverseFlag", "N");
                dueDateStmt.AddParameter("@PendType", "N");
                dueDateStmt.AddParameter("@TranDate", tranDate);
                dueDateStmt.AddParameter("@BillRunKey", billRunKey);
                dueDateStmt.AddParameter("@BillTypeKey", billTypeKey);
                dueDateStmt.AddParameter("@BatchIdentifier", batchIdentifier);
                billBalanceQueries.Add(dueDateStmt);
            }

            // balance queries
            foreach (var billTypeKey in billTypeKeys)
            {
                // The inner loop walks the query service's list, so adding one statement there
                // adds one statement per bill type.
                foreach (var balanceQuery in queryService.UpdateBillAmountQuery)
                {
                    var balStmt = new DBStmtAndAll(balanceQuery);
                    balStmt.AddParameter("@TranDate", tranDate);
                    balStmt.AddParameter("@BillRunKey", billRunKey);
                    balStmt.AddParameter("@BatchIdentifier", batchIdentifier);
                    balStmt.AddParameter("@BillTypeKey", billTypeKey);
                    billBalanceQueries.Add(balStmt);
                }
            }

            {
                // final balance
                var finalBalStmt = new DBStmtAndAll(queryService.UpdateFinalBillAmountQuery);
                finalBalStmt.AddParameter("@BillRunKey", billRunKey);
                finalBalStmt.AddParameter("@BatchIdentifier", batchIdentifier);
                billBalanceQueries.Add(finalBalStmt);

                // previous bill amount query
                foreach (var billTypeKey in billTypeKeys)
                {
                    // PostedFlag 'Y' and ReverseFlag 'N' are passed as parameters, unlike the
                    // Fetch methods, which render such comparisons inline through the dialect.
                    var prevBalStmt = new DBStmtAndAll(queryService.UpdatePreviousBillAmountQuery);
                    prevBalStmt.AddParameter("@ReverseFlag", "N");
                    prevBalStmt.AddParameter("@BillRunKey", billRunKey);
                    prevBalStmt.AddParameter("@BatchIdentifier", batchIdentifier);
                    prevBalStmt.AddParameter("@BillTypeKey", billTypeKey);
                    prevBalStmt.AddParameter("@PostedFlag", "Y");
                    billBalanceQueries.Add(prevBalStmt);
                }

                // An empty billTypeKeys list still returns the over-amount and final-balance
                // statements, two in all.
                return billBalanceQueries.ToArray();
            }
        }

        /// <summary>
        /// Fetches the sql query to get the non-delinquent balance for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <param name="princSurchargeDiscountOnly"></param>
        /// <returns>sub query</returns>
        public string FetchUnbilledBalanceQuery(object accountCriteria, bool principalSurchargeDiscountOnly)
        {
            // Unbilled means AcctTran rows with LineItemKey 1. With the restriction on, the
            // Charge, LateFee, Discount and Rebate designators count; the current and past-due
            // principal-only queries leave LateFee out.
            var balanceQuery = new StringBuilder();

            // The Unbilled alias names the column when the query runs alone. When it is nested,
            // the outer alias given by the composite query names the column instead.
            balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As Unbilled ");
            balanceQuery.Append(" FROM Billing.AcctTran AcctTran ");
            balanceQuery.Append(" WHERE AcctTran.LineItemKey = 1");
            if (principalSurchargeDiscountOnly)
            {
                balanceQuery.Append(" AND AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + "") + ")");
            }
            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the current due balance for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <param name="billTypeKey"></param>
        /// <param name="princSurchargeDiscountOnly"></param>
        /// <returns>sub query</returns>
        public string FetchCurrentBalanceQuery(object accountCriteria, int? billTypeKey, bool principalSurchargeDiscountOnly)
        {
            var balanceQuery = new StringBuilder();

            // Non-pending line items on non-reversed bills. The AcctTran join also requires the
            // bill's account to match the transaction's account, so transfers between accounts do
            // not leak in.
            balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As CurrentUnpaid ");
            balanceQuery.Append(" FROM Billing.Bill BillInner ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (BillInner.BillKey = LineItem.BillKey) ");
            balanceQuery.Append(" INNER JOIN BILLING.LINEITEMSETUP LineItemSetup ON LineItemSetup.LineItemSetupKey = LineItem.LineItemSetupKey ");
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey AND BillInner.AccountKey = AcctTran.AccountKey) ");
            balanceQuery.Append(" WHERE ");

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));
            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            // Filters on bill type only when the nullable has a value above
            // NullDefault.IntDefault. Null, as passed by the summary queries, means every bill
            // type.
            if (billTypeKey.HasValue && billTypeKey > Welririx.Core.Business.NullDefault.IntDefault)
            {
                balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);
            }

			// Here ">=" and "<" in FetchPastDueBalanceQuery divide a bill's transactions at
			// @TranDate, so a bill due exactly on @TranDate counts as current.
			balanceQuery.Append(" AND BillInner.DueDate >= @TranDate");

			if (principalSurchargeDiscountOnly)
            {
                balanceQuery.Append(" AND AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + "") + ")");
            }

            return balanceQuery.ToString();
        }

		public string FetchPriorBillAmountQuery(object accountCriteria, int billTypeKey, int? billRunKey, int? batchIdentifier)
		{
			var priorBillAmountQuery = new StringBuilder();

			// Three nested levels. The innermost picks the highest BillKey among the account's
			// matching posted, non-reversed bills, or 1 through the null function when none match.
			// The middle level reads that bill's PREVIOUSBILLKEY. The outer level returns that
			// previous bill's BillAmt, with 0.00 for a null amount.
			priorBillAmountQuery.Append(" SELECT  " + _isNull + "(PriorBill.BillAmt,0.00) As PriorBillAmount ");
			priorBillAmountQuery.Append(" FROM Billing.Bill PriorBill ");
            priorBillAmountQuery.Append(" WHERE ");
            priorBillAmountQuery.Append(" PriorBill.BillKey=");
            priorBillAmountQuery.Append(" ( ");

			priorBillAmountQuery.Append(" SELECT PREVIOUSBILLKEY");
			priorBillAmountQuery.Append(" FROM BILLING.BILL CurrentBill");
			priorBillAmountQuery.Append(" WHERE CurrentBill.BILLKEY = (");
            
			priorBillAmountQuery.Append(" SELECT " + _isNull + "(MAX(BillKey), 1 )");
			priorBillAmountQuery.Append(" FROM  BILLING.BILL BillInner");
			priorBillAmountQuery.Append(" WHERE BillInner.ACCOUNTKEY = " + accountCriteria);

			var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

			priorBillAmountQuery.Append(" AND ");
			priorBillAmountQuery.Append(dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));

			// Bill type is compared with NullDefault.IntDefault. Run and batch filters apply only
			// when the nullable has a value, so null means any run or batch.
			if (billTypeKey > NullDefault.IntDefault)
			{
				priorBillAmountQuery.Append(" AND BillInner.BillTypeKey=" + billTypeKey);
			}
			if (billRunKey.HasValue)
			{
				priorBillAmountQuery.Append(" AND BillInner.BillRunKey = " + billRunKey);
			}
			if (batchIdentifier.HasValue)
			{
				priorBillAmountQuery.Append(" AND BillInner.BatchIdentifier = " + batchIdentifier);
			}
			priorBillAmountQuery.Append(" AND ");
			priorBillAmountQuery.Append(dialect.RenderUpperExpression("BillInner.PostedFlag", "'Y'"));
			
			priorBillAmountQuery.Append(" )");
			priorBillAmountQuery.Append(" )");

			return priorBillAmountQuery.ToString();
		}

        /// <summary>
        /// Fetches the sql query to get the penalty for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <param name="billTypeKey"></param>
        /// <param name="delinquentRequested"></param>
        /// <returns>sub query</returns>
        public string FetchPenaltyBalanceQuery(object accountCriteria, int? billTypeKey, bool delinquentRequested)
        {
            // The short overload always passes excludeUnbilled true, so transactions on bill 1
            // never count toward its penalty.
            return FetchPenaltyBalanceQuery(accountCriteria, billTypeKey, delinquentRequested, true);
        }

        /// <summary>
        /// Fetches the sql query to get the penalty for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <param name="billTypeKey"></param>
        /// <param name="delinquentRequested"></param>
        /// <param name="excludeUnbilled"></param>
        /// <returns>sub query</returns>
        public string FetchPenaltyBalanceQuery(object accountCriteria, int? billTypeKey, bool delinquentRequested, bool excludeUnbilled)
        {
            var balanceQuery = new StringBuilder();

            // Sums LateFee and FinanceCharge rows on non-pending line items of non-reversed bills,
            // dated up to @TranDate.
            balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As Penalty ");
            balanceQuery.Append(" FROM Billing.Bill BillInner INNER JOIN Billing.LineItem LineItem ON (BillInner.BillKey = LineItem.BillKey) ");
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
            balanceQuery.Append(" WHERE ");

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));

            if (billTypeKey.HasValue && billTypeKey > Welririx.Core.Business.NullDefault.IntDefault)
            {
                balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);
            }

            // BillKey > 1 drops rows on bill 1, which this class keeps apart from real bills
            // throughout.
            if (excludeUnbilled)
            {
                balanceQuery.Append(" AND BillInner.BillKey > 1 ");
            }

            balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");

            // Narrows to bills already due before @TranDate. Without it, penalties on current
            // bills count as well.
            if (delinquentRequested)
            {
                balanceQuery.Append(" AND BillInner.DueDate < @TranDate");
            }

            balanceQuery.Append(" AND AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.FinanceCharge + "") + ")");
            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the Adjustment for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <param name="billTypeKey"></param>
        /// <param name="delinquentRequested"></param>
        /// <param name="excludeUnbilled"></param>
        /// <returns>sub query</returns>
        public string FetchAdjustmentBalanceQuery(object accountCriteria, int? billTypeKey, bool delinquentRequested, bool excludeUnbilled)
        {
            var balanceQuery = new StringBuilder();

            // Sums only the Adjustment designator, with the same pending, reverse, bill-type and
            // date filters as the penalty query.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As Adjustment ");
            balanceQuery.Append(" FROM Billing.Bill BillInner INNER JOIN Billing.LineItem LineItem ON (BillInner.BillKey = LineItem.BillKey) ");
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
            balanceQuery.Append(" WHERE ");

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));

            if (billTypeKey.HasValue && billTypeKey > Welririx.Core.Business.NullDefault.IntDefault)
            {
                balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);
            }

            balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");

            if (delinquentRequested)
            {
                balanceQuery.Append(" AND BillInner.DueDate < @TranDate");
            }

            if (excludeUnbilled)
            {
                balanceQuery.Append(" AND BillInner.BillKey > 1 ");
            }

            balanceQuery.Append(" AND AcctTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Adjustment + ""));

            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get all the payment for the account and billtype
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="billTypeKey"></param>
        /// <returns>sub queryAccountBalance</returns>
        public string FetchOverPaymentBalanceQuery(object accountCriteria, int? billTypeKey)
        {
        	// Defaults isDelinquentRequested to false, so no LineItem or Bill join is added.
        	return FetchOverPaymentBalanceQuery(accountCriteria, billTypeKey, false);
        }

		public string FetchOverPaymentBalanceQuery(object accountCriteria, int? billTypeKey, bool isDelinquentRequested)
		{
			var balanceQuery = new StringBuilder();

			// Payment rows reach AcctTran through PayKey. Only the delinquent variant joins
			// LineItem and Bill, because only it needs BillInner.DueDate.
			balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As OverPayment ");
			balanceQuery.Append(" FROM Billing.Payment Payment");
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.PayKey = Payment.PayKey)   ");
			if (isDelinquentRequested)
			{
				balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = AcctTran.LineItemKey)   ");
				balanceQuery.Append(" INNER JOIN Billing.Bill BillInner ON (LineItem.Billkey = BillInner.Billkey)   ");
			}
            balanceQuery.Append(" WHERE  ");
            // The account filter is on Payment.AccountKey, not AcctTran.AccountKey.
            balanceQuery.Append(" Payment.AccountKey = " + accountCriteria);

			if (billTypeKey.HasValue && billTypeKey > Welririx.Core.Business.NullDefault.IntDefault)
			{
				// Payments stored with BillType 1 count toward every requested bill type. For
				// example, billTypeKey 3 sums payments of bill types 3 and 1.
				balanceQuery.Append(" AND ( Payment.BillType = " + billTypeKey + " OR Payment.BillType = 1 )");
			}

			balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");

			if (isDelinquentRequested)
			{
				balanceQuery.Append(" AND BillInner.DueDate < @TranDate");
			}

			// Only the Payment designator counts, so other transactions linked to the same PayKey
			// are left out.
			balanceQuery.Append(" AND AcctTran.TransactionDesignator= " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Payment + ""));
			
			return balanceQuery.ToString();
		}

        /// <summary>
        /// Fetches the sql query to get deposit Demand for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchDepositDemandQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            // Sums Deposit rows of the two demand types with no date limit. The PaidDeposit alias
            // only names the column.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PaidDeposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = DepTran.LineItemKey) ");
            balanceQuery.Append(" WHERE DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Deposit + ""));
            balanceQuery.Append(" AND DepTran.TransactionType in (" + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.PaymentAppliedDeposit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositCharge + "") + ")");
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// An empty list builds no text. Otherwise the keys pass through ListPager and are joined
        /// with commas into an IN list, so 11, 12 and 13 become "11,12,13".
        /// </summary>
        public string FetchUnPaidDepositBalanceQuery(List<long> LineItemKeys)
        {
            var balanceQuery = new StringBuilder();
            if (LineItemKeys.Count > NullDefault.IntDefault)
            {
                var listpager = new ListPager<long>(LineItemKeys);
                var lstcollection = new List<long>(listpager.Cast<long>());
                var pagedLineItemKeys = string.Join(",", lstcollection.Select(i => i.ToString()).ToArray());

                balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As UnPaidDeposit ");
                balanceQuery.Append(" FROM Billing.DepTran DepTran ");
                balanceQuery.Append(" WHERE ");
                balanceQuery.Append(" LineItemKey in ( ");
                balanceQuery.Append(pagedLineItemKeys);
                balanceQuery.Append("                    )");
            }
            return balanceQuery.ToString();
        }

        /// <summary>
        /// Same shape as FetchUnPaidDepositBalanceQuery, but it reads AcctTran, so it gives the
        /// non-deposit unpaid amount of the listed line items.
        /// </summary>
        public string FetchUnPaidAccountBalanceQuery(List<long> LineItemKeys)
        {
            var balanceQuery = new StringBuilder();
            if (LineItemKeys.Count > NullDefault.IntDefault)
            {
                var listpager = new ListPager<long>(LineItemKeys);
                var lstcollection = new List<long>(listpager.Cast<long>());
                var pagedLineItemKeys = string.Join(",", lstcollection.Select(i => i.ToString()).ToArray());

                balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As UnPaidAmount ");
                balanceQuery.Append(" FROM Billing.Accttran AccountTran ");
                balanceQuery.Append(" WHERE ");
                balanceQuery.Append(" LineItemkey in(");
                balanceQuery.Append(pagedLineItemKeys);
                balanceQuery.Append("                    )");
            }
            return balanceQuery.ToString();
        }
        public decimal GetUnpaidDepositAmountForLineItem(List<long> LineItemKeys)
        {
            var data = new DataSet();
            var balanceQuery = FetchUnPaidDepositBalanceQuery(LineItemKeys);
            // Returns NullDefault.DecimalDefault without a database call when the built text
            // equals NullDefault.StringDefault.
            if (balanceQuery == NullDefault.StringDefault) return NullDefault.DecimalDefault;
            // Runs through DatabaseOperations directly with no parameters; the keys are already
            // written into the IN list.
            DatabaseOperations.ExecuteSelectQuery(balanceQuery, _accessUser, ref data);
            return GetBalance(data);
        }
        public decimal GetUnpaidAccountBalance(List<long> LineItemKeys)
        {
            var data = new DataSet();
            var balanceQuery = FetchUnPaidAccountBalanceQuery(LineItemKeys);
            // Same guard as GetUnpaidDepositAmountForLineItem, applied to the AcctTran query.
            if (balanceQuery == NullDefault.StringDefault) return NullDefault.DecimalDefault;
            DatabaseOperations.ExecuteSelectQuery(balanceQuery, _accessUser, ref data);
            return GetBalance(data);
        }
        /// <summary>
        /// Fetches the sql query to get the paid deposit for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchPaidDepositBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            // Sums Deposit rows of the five payment-side types. With no date filter, later
            // transactions also count.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PaidDeposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = DepTran.LineItemKey) ");
            balanceQuery.Append(" WHERE DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Deposit + ""));
            balanceQuery.Append(" AND DepTran.TransactionType in (" + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargePayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositPayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.Refund + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingCredit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.TransferPayment + "") + ")");
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the unpaid deposit for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns></returns>
        public string FetchUnPaidDepositAmountQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            // Deposit rows up to @TranDate, read through TRANDTTM, on non-reversed bills. The
            // inner join to Bill drops deposits whose line item has no bill row.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As Deposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = DepTran.LineItemKey) ");
            balanceQuery.Append(" INNER JOIN Billing.Bill BillInner ON BillInner.BillKey = LineItem.BillKey ");
            balanceQuery.Append(" WHERE TRANDTTM <= @TranDate");
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Deposit + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);
            balanceQuery.Append(" AND ");
            balanceQuery.Append(UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));

            // Read while the text is built, so it must already hold the caller's choice when this
            // method is called.
            if (!_includePending)
            {
                balanceQuery.Append(" AND ");
                balanceQuery.Append(UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect.RenderUpperExpression("LineItem.PendType", "'N'"));
            }

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the deposit interest for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchInterestBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            // Deposit interest through Bill and LineItem, dated by DepTran.TRANDTTM up to
            // @TranDate, on non-pending line items.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As Interest ");
            balanceQuery.Append(" FROM Billing.Bill BillInner INNER JOIN Billing.LineItem LineItem ON (BillInner.BillKey = LineItem.BillKey) ");
            balanceQuery.Append(" INNER JOIN Billing.DepTran DepTran ON (DepTran.LineItemKey = LineItem.LineItemKey) ");
            balanceQuery.Append(" WHERE ");
            balanceQuery.Append(UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect.RenderUpperExpression("LineItem.PendType", "'N'"));
            balanceQuery.Append(" AND DepTran.TRANDTTM <= @TranDate");
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.DepositInterest + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }


        /// <summary>
        /// Fetches the sql query to get Unbilled Deposit for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchUnbilledDepositBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As UnbilledDeposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran");
            // LineItemKey 1 marks the rows counted as unbilled here, matching
            // FetchUnbilledBalanceQuery for AcctTran.
            balanceQuery.Append(" WHERE DepTran.LineItemKey = 1");
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Deposit + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the Bill's balance
        /// </summary>
        /// <param name="billKey"></param>
        /// <returns></returns>
        public string FetchUnPaidBillBalanceQuery(int billKey)
        {
            var balanceQuery = new StringBuilder();

            // Sums all AcctTran rows on the bill's line items, with no date, designator or pending
            // filter.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As UnPaidAmount ");
            balanceQuery.Append(" FROM Billing.Accttran AccountTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = AccountTran.LineItemKey) ");
            balanceQuery.Append(" WHERE ");
            balanceQuery.Append(" LineItem.BillKey = " + billKey);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches LineItem unpaid balance 
        /// </summary>
        /// <returns></returns>
        public string FetchUnPaidLineItemBalanceQuery()
        {
            var balanceQuery = new StringBuilder();

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As UnPaidAmount ");
            balanceQuery.Append(" FROM Billing.Accttran AccountTran ");
            // @LineItemKey must be bound by the caller, as GetUnpaidLineItemBalance does.
            balanceQuery.Append(" WHERE LineItemKey = @LineItemKey");

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the Depoiste LineItem's unpaid balance
        /// </summary>
        /// <returns></returns>
        public string FetchDepositUnPaidLineItemBalanceQuery()
        {
            var balanceQuery = new StringBuilder();

            // The deposit counterpart reads DepTran with the same @LineItemKey placeholder, so
            // both queries can share one parameter collection.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As UnPaidAmount ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" WHERE LineItemKey = @LineItemKey");

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the past due paid deposit for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchPastDueUnpaidDepositBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PastDuePaidDeposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = DepTran.LineItemKey) ");
            // The PaidStat condition sits in the LineItem join's ON clause. With an inner join it
            // filters the same rows it would in the WHERE clause.
            balanceQuery.Append(" AND  ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PaidStat", ComparisonOperator.NotEqualTo, "'Y'"));
            balanceQuery.Append(" INNER JOIN Billing.Bill InnerBill ON (LineItem.Billkey = InnerBill.Billkey) ");
            // Only bills due before @TranDate count, and reversed bills are excluded just below.
            balanceQuery.Append(" WHERE InnerBill.DueDate < @TranDate"); 
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("InnerBill.ReverseFlag", ComparisonOperator.Equal, "'N'"));
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Deposit + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the current paid deposit for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchCurrentPaidDepositBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            // Current deposits: Deposit rows on bills due on or after @TranDate, with no
            // paid-status or reverse filter.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As CurrentPaidDeposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = DepTran.LineItemKey) ");
            balanceQuery.Append(" INNER JOIN Billing.Bill InnerBill ON (LineItem.Billkey = InnerBill.Billkey) ");
            balanceQuery.Append(" WHERE InnerBill.DueDate >= @TranDate");
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Deposit + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the deposit interest for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchDepositInterestBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            // Every DepositInterest row for the account, with no date or bill condition.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As Deposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = DepTran.LineItemKey) ");
            balanceQuery.Append(" WHERE DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.DepositInterest + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the past due deposit interest for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchPastDueDepositInterestBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            // The past-due and current interest queries differ only in < versus >= on
            // InnerBill.DueDate.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PastDueDeposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = DepTran.LineItemKey) ");
            balanceQuery.Append(" INNER JOIN Billing.Bill InnerBill ON (LineItem.Billkey = InnerBill.Billkey) ");
            balanceQuery.Append(" WHERE InnerBill.DueDate < @TranDate");
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.DepositInterest + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the current deposit interest for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchCurrentDepositInterestBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As CurrentDeposit ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (LineItem.LineItemKey = DepTran.LineItemKey) ");
            balanceQuery.Append(" INNER JOIN Billing.Bill InnerBill ON (LineItem.Billkey = InnerBill.Billkey) ");
            balanceQuery.Append(" WHERE InnerBill.DueDate >= @TranDate");
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.DepositInterest + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the account Deposits available for refund/Transfer
        /// </summary>
        /// <param name="accountkey"></param>
        /// <returns></returns>
        public string FetchAccountUnappliedDepositsQuery(int accountkey)
        {
            // By default only fully paid deposits are listed.
            return FetchAccountUnappliedDepositsQuery(accountkey, false);
        }

        /// <summary>
        /// Fetches the sql query to get the account Deposits available for refund/Transfer
        /// </summary>
        /// <param name="accountkey"></param>
        /// <param name="includePartiallyPaidDeposits">Show or hide deposits that are only partially paid</param>
        /// <returns></returns>
        public string FetchAccountUnappliedDepositsQuery(int accountkey, bool includePartiallyPaidDeposits)
        {
            // Template with three String.Format slots: {0} the transaction type list, {1} the null
            // function, {2} the account key. A literal brace added to this text must be doubled,
            // or String.Format fails.
            var unappliedDepositsQuery = new StringBuilder();

            // The same five types as the paid-deposit query, as a comma-separated list of
            // integers.
            string transactionTypes = (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositPayment + "") + ","
                + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.Refund + "") + ","
                + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingCredit + "") + ","
                + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargePayment + "") + ","
                + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.TransferPayment + "");

            // Four UNION branches inside a DISTINCT wrapper: unbilled deposit charges, billed
            // deposit line items, unbilled deposit adjustments and billed adjustment line items.
            // ISBILLED tells them apart, and the outer query orders all rows by DEPTRANNO.
            unappliedDepositsQuery.Append(" SELECT DISTINCT * FROM ( ");
            unappliedDepositsQuery.Append(" SELECT DEPTRAN.DEPOSITCHARGEKEY,DEPTRAN.DEPOSITADJUSTMENTKEY,DEPTRAN.TRANAMT,LINEITEMSETUP.BILLINGFAMILY,LINEITEMSETUP.DESCRIPTION,DEPTRAN.DEPTRANNO AS DEPTRANNO,PAYMENT.ESCROWTRNNO,ESCROWACCT.ESCROWACCTNO,PAYMENT.ESCROWACCOUNTKEY,LINEITEMSETUP.LINEITEM,'N'AS ISBILLED,DEPTRAN.LINEITEMKEY ");
            unappliedDepositsQuery.Append(" FROM BILLING.PAYMENT PAYMENT,BILLING.LINEITEMSETUP LINEITEMSETUP,BILLING.DEPTRAN DEPTRAN,RESOURCES.ESCROWACCT ESCROWACCT,BILLING.DEPOSITCHARGE DEPOSITCHARGE  ");
            // Wrapping both escrow keys in the null function with default 1 lets a payment with no
            // escrow account join the escrow row keyed 1.
            unappliedDepositsQuery.Append(" WHERE DEPTRAN.PAYKEY = PAYMENT.PAYKEY AND DEPOSITCHARGE.LINEITEMSETUPKEY = LINEITEMSETUP.LINEITEMSETUPKEY AND {1}(PAYMENT.ESCROWACCOUNTKEY,1 )  = {1}(ESCROWACCT.ESCROWACCTKEY,1 ) AND DEPTRAN.DEPOSITCHARGEKEY = DEPOSITCHARGE.DEPOSITCHARGEKEY AND DEPTRAN.ACCOUNTKEY = {2} ");

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;
            // When partially paid deposits are excluded, each branch adds the paid flag of its own
            // source: DEPOSITCHARGE, LINEITEM, DEPOSITADJUSTMENT, or both of the last two.
            if (!includePartiallyPaidDeposits)
            {
                unappliedDepositsQuery.Append(" AND  ");
                unappliedDepositsQuery.Append(dialect.RenderUpperExpression("DEPOSITCHARGE.FULLYPAIDSTAT", "'Y'"));
            }

            // Every branch excludes DEPTRANNO 1. The unbilled branches require LINEITEMKEY 1 and
            // the billed ones LINEITEMKEY > 1, which keeps the branches from returning the same
            // transaction twice.
            unappliedDepositsQuery.Append(" AND DEPTRAN.DEPOSITCHARGEKEY > 1 AND DEPTRAN.TRANSACTIONDESIGNATOR = 3 AND DEPTRAN.TRANSACTIONTYPE IN({0} )  ");
            unappliedDepositsQuery.Append(" AND NOT(DEPTRAN.DEPTRANNO = 1 ) AND DEPTRAN.LINEITEMKEY = 1 ");
            unappliedDepositsQuery.Append(" UNION ");
            unappliedDepositsQuery.Append(" SELECT DEPTRAN.DEPOSITCHARGEKEY, DEPTRAN.DEPOSITADJUSTMENTKEY,DEPTRAN.TRANAMT,LINEITEMSETUP.BILLINGFAMILY,LINEITEMSETUP.DESCRIPTION,DEPTRAN.DEPTRANNO AS DEPTRANNO,PAYMENT.ESCROWTRNNO,ESCROWACCT.ESCROWACCTNO, ");
            unappliedDepositsQuery.Append(" PAYMENT.ESCROWACCOUNTKEY,LINEITEMSETUP.LINEITEM,'Y' AS ISBILLED,DEPTRAN.LINEITEMKEY  ");
            unappliedDepositsQuery.Append(" FROM BILLING.PAYMENT PAYMENT,BILLING.LINEITEMSETUP LINEITEMSETUP,BILLING.DEPTRAN DEPTRAN,RESOURCES.ESCROWACCT ESCROWACCT,BILLING.LINEITEM LINEITEM  ");
            unappliedDepositsQuery.Append(" WHERE DEPTRAN.PAYKEY = PAYMENT.PAYKEY AND LINEITEM.LINEITEMSETUPKEY = LINEITEMSETUP.LINEITEMSETUPKEY AND {1}(PAYMENT.ESCROWACCOUNTKEY,1 )  = {1}(ESCROWACCT.ESCROWACCTKEY,1 ) AND DEPTRAN.LINEITEMKEY = LINEITEM.LINEITEMKEY ");
            unappliedDepositsQuery.Append(" AND DEPTRAN.ACCOUNTKEY = {2} AND DEPTRAN.TRANSACTIONTYPE IN({0} ) ");
            
            if (!includePartiallyPaidDeposits)
            {
                unappliedDepositsQuery.Append(" AND  ");
                unappliedDepositsQuery.Append(dialect.RenderUpperExpression("LINEITEM.PAIDSTAT", "'Y'"));
            }
            
            unappliedDepositsQuery.Append(" AND DEPTRAN.LINEITEMKEY > 1 AND DEPTRAN.DEPOSITCHARGEKEY > 1 AND NOT(DEPTRAN.DEPTRANNO = 1 )  ");
            unappliedDepositsQuery.Append(" UNION ");
            unappliedDepositsQuery.Append(" SELECT DEPTRAN.DEPOSITCHARGEKEY, DEPTRAN.DEPOSITADJUSTMENTKEY, DEPTRAN.TRANAMT, LINEITEMSETUP.BILLINGFAMILY, LINEITEMSETUP.DESCRIPTION, DEPTRAN.DEPTRANNO AS DEPTRANNO, ");
            unappliedDepositsQuery.Append(" PAYMENT.ESCROWTRNNO,ESCROWACCT.ESCROWACCTNO,PAYMENT.ESCROWACCOUNTKEY,LINEITEMSETUP.LINEITEM,'N'AS ISBILLED,DEPTRAN.LINEITEMKEY  ");
            unappliedDepositsQuery.Append(" FROM BILLING.PAYMENT PAYMENT,BILLING.LINEITEMSETUP LINEITEMSETUP,BILLING.DEPTRAN DEPTRAN,RESOURCES.ESCROWACCT ESCROWACCT,\t\t\tBILLING.DEPOSITADJUSTMENT DEPOSITADJUSTMENT ");
            unappliedDepositsQuery.Append(" WHERE DEPTRAN.PAYKEY = PAYMENT.PAYKEY AND DEPOSITADJUSTMENT.ADJTYPESUKEY = LINEITEMSETUP.LINEITEMSETUPKEY AND {1}(PAYMENT.ESCROWACCOUNTKEY,1 )  = {1}(ESCROWACCT.ESCROWACCTKEY,1 )  ");
            unappliedDepositsQuery.Append(" AND DEPTRAN.DEPOSITADJUSTMENTKEY = DEPOSITADJUSTMENT.DEPOSITADJUSTMENTKEY AND DEPTRAN.ACCOUNTKEY = {2}  ");

            if (!includePartiallyPaidDeposits)
            {
                unappliedDepositsQuery.Append(" AND  ");
                unappliedDepositsQuery.Append(dialect.RenderUpperExpression("DEPOSITADJUSTMENT.FULLYPAIDSTAT", "'Y'"));
            }

            // Adjustment branches keep only adjustments with a positive amount.
            unappliedDepositsQuery.Append(" AND DEPOSITADJUSTMENT.AMOUNT > 0 ");
            unappliedDepositsQuery.Append(" AND DEPTRAN.DEPOSITADJUSTMENTKEY > 1 AND DEPTRAN.TRANSACTIONDESIGNATOR = 3 AND DEPTRAN.TRANSACTIONTYPE IN({0} )  AND NOT(DEPTRAN.DEPTRANNO = 1 ) AND DEPTRAN.LINEITEMKEY = 1 ");
            unappliedDepositsQuery.Append(" UNION ");
            unappliedDepositsQuery.Append(" SELECT DEPTRAN.DEPOSITCHARGEKEY,DEPTRAN.DEPOSITADJUSTMENTKEY,DEPTRAN.TRANAMT,LINEITEMSETUP.BILLINGFAMILY,LINEITEMSETUP.DESCRIPTION,DEPTRAN.DEPTRANNO AS DEPTRANNO,PAYMENT.ESCROWTRNNO,ESCROWACCT.ESCROWACCTNO,PAYMENT.ESCROWACCOUNTKEY, ");
            unappliedDepositsQuery.Append(" LINEITEMSETUP.LINEITEM,'Y'AS ISBILLED,DEPTRAN.LINEITEMKEY  ");
            unappliedDepositsQuery.Append(" FROM BILLING.PAYMENT PAYMENT,BILLING.LINEITEMSETUP LINEITEMSETUP,BILLING.DEPTRAN DEPTRAN,RESOURCES.ESCROWACCT ESCROWACCT,BILLING.LINEITEM LINEITEM,\tBILLING.DEPOSITADJUSTMENT DEPOSITADJUSTMENT ");
            unappliedDepositsQuery.Append(" WHERE DEPTRAN.PAYKEY = PAYMENT.PAYKEY AND LINEITEM.LINEITEMSETUPKEY = LINEITEMSETUP.LINEITEMSETUPKEY AND {1}(PAYMENT.ESCROWACCOUNTKEY,1 )  = {1}(ESCROWACCT.ESCROWACCTKEY,1 )  ");
            unappliedDepositsQuery.Append(" AND DEPTRAN.LINEITEMKEY = LINEITEM.LINEITEMKEY AND DEPTRAN.ACCOUNTKEY = {2} AND DEPTRAN.TRANSACTIONTYPE IN({0} ) ");

            if (!includePartiallyPaidDeposits)
            {
                unappliedDepositsQuery.Append(" AND  ");
                unappliedDepositsQuery.Append(dialect.RenderUpperExpression("LINEITEM.PAIDSTAT", "'Y'"));
                unappliedDepositsQuery.Append(" AND ");
                unappliedDepositsQuery.Append(dialect.RenderUpperExpression("DEPOSITADJUSTMENT.FULLYPAIDSTAT", "'Y'"));
            }

            unappliedDepositsQuery.Append(" AND DEPTRAN.LINEITEMKEY > 1 AND DEPTRAN.DEPOSITADJUSTMENTKEY = DEPOSITADJUSTMENT.DEPOSITADJUSTMENTKEY ");
            unappliedDepositsQuery.Append(" AND DEPOSITADJUSTMENT.AMOUNT > 0 AND NOT(DEPTRAN.DEPTRANNO = 1 )  ");
            unappliedDepositsQuery.Append(" ) DETAIL ORDER BY DEPTRANNO ASC ");

            // The key, null function and type list are filled in last, so the template above can
            // be built without knowing the vendor.
            return String.Format(unappliedDepositsQuery.ToString(), transactionTypes, GetNullCheckClause(), accountkey.ToString());
        }

        /// <summary>
        /// Fetches the sql query to get the past due deposit for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchPastDueDepositBalanceQuery(object accountCriteria)
        {
            var balanceQuery = new StringBuilder();

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;
            // Past-due deposits on paid-status-N line items whose setup is not delinquency exempt,
            // on non-reversed bills due before @TranDate.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PastDue ");
            balanceQuery.Append(" FROM Billing.DepTran DepTran ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON LineItem.LineItemKey = DepTran.LineItemKey ");
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PaidStat", "'N'"));
            balanceQuery.Append(" INNER JOIN Billing.Bill InnerBill ON (LineItem.Billkey = InnerBill.Billkey) ");
            balanceQuery.Append(" INNER JOIN Billing.LineItemSetup LineItemSetup ON LineItem.LineItemSetupKey=LineItemSetup.LineItemSetupKey ");
            balanceQuery.Append(" AND  ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItemSetup.DELINQUENCYEXEMPTFLAG", "'N'"));
            balanceQuery.Append(" WHERE InnerBill.DueDate < @TranDate");
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("InnerBill.ReverseFlag", "'N'"));
            balanceQuery.Append(" AND DepTran.TransactionDesignator = " + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Deposit + ""));
            balanceQuery.Append(" AND DepTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }


        /// <summary>
        /// Fetches the sql query to get all the qualifing delinquent accounts
        /// </summary>
        /// <returns>sub query</returns>
        public string FetchDelinquentQualifyingAccountQuery()
        {
            var balanceQuery = new StringBuilder();

            // DISTINCT removes duplicate rows produced by the joins. Each remaining row is an
            // account, one of its delinquency records, and that record's milestone.
            balanceQuery.Append(" SELECT DISTINCT Account.ACCOUNTKEY, Account.ACCOUNTNUMBER, BType.BILLTYPE, AD.ACCOUNTDELINQUENCYKEY, MilStone.CODE, ");
            balanceQuery.Append("AD.MILESTONEDUEDATE, AD.HOLDFLAG, ");

            // The text "AD.BillTypeKey" is passed as the bill type, so the sub-query is correlated
            // to each delinquency row. The text is not "0" or "1", so the filter is applied.
            balanceQuery.Append("( " + FetchDelinquentBalanceQuery("Account.AccountKey", "AD.BillTypeKey") + ") AS DELINQUENTBALANCE ");
            balanceQuery.Append(" FROM BILLING.ACCOUNT Account ");
            balanceQuery.Append(" INNER JOIN BILLING.ACCOUNTDELINQUENCY AD ON Account.AccountKey=AD.AccountKey ");
            balanceQuery.Append(" INNER JOIN BILLING.BILLTYPE BType ON BType.BillTypeKey=AD.BillTypeKey ");
            balanceQuery.Append(" INNER JOIN BILLING.DelinquencyMilestone MilStone ON MilStone.MilestoneKey = AD.MilestoneKey ");
            // Key 1 rows are excluded for accounts, delinquencies and bill types alike.
            balanceQuery.Append(" WHERE AD.BillTypeKey > 1 AND Account.AccountKey>1  AND BType.BillTypeKey > 1");

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the delinquent balance for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <returns>sub query</returns>
        public string FetchDelinquentBalanceQuery(object accountCriteria)
        {
            // A null bill type skips the bill-type filter, so every bill type counts.
            return FetchDelinquentBalanceQuery(accountCriteria, null);
        }

        /// <summary>
        /// Fetches the sql query to get the delinquent balance for the account and billtype
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="billTypeCriteria">StringOrBindValue can be of type string,bindValue object</param>
        /// <returns>sub query</returns>
        public string FetchDelinquentBalanceQuery(object accountCriteria, object billTypeCriteria)
        {
            var balanceQuery = new StringBuilder();

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            // Delinquent balance covers every designator on non-pending line items of non-reversed
            // bills whose DelinquentDate is before @TranDate, with delinquency-exempt setups
            // removed in the join.
            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PastDue ");
            balanceQuery.Append(" FROM Billing.Bill BillInner  ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON BillInner.BillKey = LineItem.BillKey ");
            balanceQuery.Append(" INNER JOIN Billing.LineItemSetup LineItemSetup ON LineItem.LineItemSetupKey=LineItemSetup.LineItemSetupKey ");
            balanceQuery.Append(" AND  ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItemSetup.DELINQUENCYEXEMPTFLAG", "'N'"));
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
            balanceQuery.Append(" WHERE  ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));

            // The filter is skipped for null, an empty string, "0" or "1". Any other value, such
            // as the int 2 or a column name, is written into the SQL as text.
            if (billTypeCriteria != null && !billTypeCriteria.Equals(string.Empty)
                && !billTypeCriteria.ToString().Equals("0")
                && !billTypeCriteria.ToString().Equals("1"))
            {
                balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeCriteria);
            }

            balanceQuery.Append(" AND BillInner.DelinquentDate < @TranDate");
            // The account criteria apply to both the bill and the transaction, so a transaction
            // booked to another account against this account's bill is not counted.
            balanceQuery.Append(" AND BillInner.AccountKey = " + accountCriteria);
            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the collections balance query including pending lineitems query
        /// </summary>
        /// <param name="accountCondition">The account condition.</param>
        /// <param name="collectionsCondition">The collections condition.</param>
        /// <returns></returns>
        public string FetchCollectionsBalanceQueryIncludingPendingLineItems(string accountCondition, string collectionsCondition)
        {
            var balanceQuery = new StringBuilder();
            // Starts from the base collections query, then narrows it by pending type and by the
            // latest pending-state row.
            balanceQuery.Append(FetchCollectionsBalanceQueryIncludingPendingLineItems(accountCondition));

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            balanceQuery.Append(" AND ");
            // @AddressLien, @ParcelLien and @Collection are placeholders that the caller must
            // bind, along with @PastDueDate and @TranDate from the base query.
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PENDTYPE", ArrayComparisonOperator.AnyOf, new[] { "@AddressLien", "@ParcelLien", "@Collection" }));

            // Keeps only line items whose latest pending-state row, the one with the highest key,
            // also satisfies collectionsCondition.
            balanceQuery.Append(" AND LineItem.LineItemKey IN ( SELECT LINEITEMKEY FROM BILLING.LINEITEMPENDINGSTATES LIPendingState ");
            balanceQuery.Append(" WHERE LIPendingState.LINEITEMPENDINGSTATESKEY =( ");
            balanceQuery.Append(" SELECT MAX(LINEITEMPENDINGSTATESKEY) FROM BILLING.LINEITEMPENDINGSTATES LPS ");
            balanceQuery.Append(" WHERE LPS.LINEITEMKEY = LIPendingState.LINEITEMKEY )");

            // collectionsCondition is pasted after the latest-row correlation inside the IN
            // sub-query. It must start with a connector such as AND and may refer to the
            // LIPendingState alias.
            balanceQuery.Append(collectionsCondition);

            balanceQuery.Append(" ) ");

            return balanceQuery.ToString();
        }

		/// <summary>
		/// Fetches the collections balance query including pending line items (by line item keys).
		/// </summary>
		/// <param name="accountCondition">The account condition.</param>
		/// <param name="lineItems">The line items.</param>
		/// <returns></returns>
		public string FetchCollectionsBalanceQueryIncludingPendingLineItems(string accountCondition, IList<long> lineItems)
        {
            var balanceQuery = new StringBuilder();
			balanceQuery.Append(FetchCollectionsBalanceQueryIncludingPendingLineItems(accountCondition));

            // An empty list adds no key restriction, so every qualifying line item of the account
            // counts.
            if (lineItems.Count > 0)
            {
                balanceQuery.Append(" AND LineItem.LineItemKey IN ( " + string.Join(",", lineItems.Select(x => x.ToString()).ToArray()) + " ) ");
            }

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the collections balance query including pending lineitems
        /// </summary>
        /// <param name="accountCondition">The account condition.</param>
        /// <returns></returns>
        public string FetchCollectionsBalanceQueryIncludingPendingLineItems(string accountCondition)
        {
            var balanceQuery = new StringBuilder();
            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PastDue ");
            balanceQuery.Append(" FROM Billing.Bill BillInner  ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON BillInner.BillKey = LineItem.BillKey ");
            balanceQuery.Append(" INNER JOIN Billing.LineItemSetup LineItemSetup ON LineItem.LineItemSetupKey=LineItemSetup.LineItemSetupKey ");
            balanceQuery.Append(" AND  ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItemSetup.DELINQUENCYEXEMPTFLAG", "'N'"));
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
            // Uses both @PastDueDate and @TranDate, so _balanceParameters alone cannot run this
            // query; the caller needs a collection that binds both.
            balanceQuery.Append(" WHERE BillInner.DueDate < @PastDueDate");
            balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");
            // A row counts if its designator is in the first list or its type is in the second, so
            // deposit-type transactions count even with another designator.
            balanceQuery.Append(" AND ( ");
            balanceQuery.Append(" ( ");
            balanceQuery.Append(" AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.FinanceCharge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Adjustment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Payment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + ""));
            balanceQuery.Append(" )");
            balanceQuery.Append(" ) ");
            balanceQuery.Append(" OR ( AcctTran.TransactionType IN( " + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositCharge + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositPayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.PaymentAppliedDeposit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.Refund + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingCredit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargePayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.ClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.TransferPayment + ""));
            balanceQuery.Append(" )");
            balanceQuery.Append(" ) )");
            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCondition);

            return balanceQuery.ToString();
        }

		public string FetchCollectionsBalanceQuery(object accountCriteria, DateTime pastDueDate)
		{
			var balanceQuery = new StringBuilder();
			var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

			balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As PastDue ");
			balanceQuery.Append(" FROM Billing.Bill BillInner  ");
			balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON BillInner.BillKey = LineItem.BillKey ");
			balanceQuery.Append(" INNER JOIN Billing.LineItemSetup LineItemSetup ON LineItem.LineItemSetupKey=LineItemSetup.LineItemSetupKey AND  ");
			balanceQuery.Append(dialect.RenderUpperExpression("LineItemSetup.DELINQUENCYEXEMPTFLAG", "'N'"));
			balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");

			var pastDueString = NullDefault.StringDefault;

			// The cutoff date is written as a literal in the vendor's format rather than bound as
			// a parameter.
			var isOracle = _accessUser.GetProvider().PlatformVendor == PlatformVendor.Oracle;
			if (!isOracle)
			{
				// A time of 14:05:09.250 renders as 14:05:09.250 here, and as 02:05:09 PM in the
				// Oracle branch, which drops milliseconds to fit its HH:MI:SS AM mask.
				pastDueString = " '" + pastDueDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + "' ";
			}
			else
			{
				pastDueString = " TO_DATE('" + pastDueDate.ToString(@"MM/dd/yyyy hh:mm:ss tt") + "', 'MM/DD/YYYY HH:MI:SS AM') ";
			}

			balanceQuery.Append(" WHERE BillInner.DueDate < " + pastDueString + "");
			balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");
			balanceQuery.Append(" AND (  ");
			balanceQuery.Append(" (  ");
			balanceQuery.Append(" AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.FinanceCharge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Adjustment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Payment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + ""));
			balanceQuery.Append(" )");
			balanceQuery.Append(" ) ");
			balanceQuery.Append(" OR ( AcctTran.TransactionType IN( " + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositCharge + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositPayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.PaymentAppliedDeposit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.Refund + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingCredit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargePayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.ClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.TransferPayment + ""));
			balanceQuery.Append(" )");
			balanceQuery.Append(" ) )");
			balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

			return balanceQuery.ToString();
		}

		/// <summary>
		/// Fetches the SQL query to get the past due balance for the account
		/// </summary>
		/// <param name="accountKey">Account Criteria</param>
		/// <returns>sub query</returns>
		public string FetchPastDueBalanceQuery(int accountKey)
		{
			// Chains with a null bill type and every designator kept; the int key is boxed to
			// object.
			return FetchPastDueBalanceQuery(accountKey, null, false);
		}

		/// <summary>
		/// Fetches the sql query to get the payment balance for the account and billtype
		/// </summary>
		/// <param name="accountCriteria"></param>
		/// <param name="billTypeKey"></param>
		/// <param name="principalSurchargeDiscountOnly"></param>
		/// <returns></returns>
		public string FetchPastDueBalanceQuery(object accountCriteria, int? billTypeKey, bool principalSurchargeDiscountOnly)
		{
			var balanceQuery = new StringBuilder();
			var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

			balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PastDue ");
			balanceQuery.Append(" FROM Billing.Bill BillInner  ");
			balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON BillInner.BillKey = LineItem.BillKey ");
			balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
			// Requires the bill's account to match the transaction's account, as the
			// current-balance query does.
			balanceQuery.Append(" AND Billinner.Accountkey = Accttran.Accountkey ");
			balanceQuery.Append(" WHERE  ");
			balanceQuery.Append(dialect.RenderUpperExpression("BillInner.ReverseFlag", "'N'"));
			balanceQuery.Append(" AND ");
			balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));

			// The filter applies only above 1 here, while the current balance uses
			// NullDefault.IntDefault as its threshold.
			if (billTypeKey.HasValue && billTypeKey > 1)
			{
				balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);
			}

			balanceQuery.Append(" AND BillInner.DueDate < @TranDate");

			if (principalSurchargeDiscountOnly)
			{
				balanceQuery.Append(" AND  ");
				// The list is closed by the separate " )" append that follows, so both appends
				// must change together.
				balanceQuery.Append(" AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + ""));
				balanceQuery.Append(" )");
			}

			balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

			return balanceQuery.ToString();
		}

        /// <summary>
        /// Fetches the sql query to get the LineItems latest pending balance
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="lineItemPendStateKeys"></param>
        /// <param name="excludeDelinquentExempt"></param>
        /// <param name="PendingStatus"></param>
        /// <returns></returns>
        public string FetchLineItemsLatestPendingBalanceQuery(object accountCriteria, ArrayList lineItemPendStateKeys, bool excludeDelinquentExempt, LineItemPendingStatus PendingStatus)
        {
            var balanceQuery = new StringBuilder();

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;
            // A null list yields an empty string, so the IN list below is empty.
            var pendingStateKeys = ArrayListToStringValue(lineItemPendStateKeys);

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PendBal ");
            balanceQuery.Append(" FROM Billing.LineItemPendingStates LIPS  ");
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LIPS.LineItemKey) ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON AcctTran.LineItemKey = LineItem.LineItemKey ");

            if (excludeDelinquentExempt)
            {
                balanceQuery.Append(" INNER JOIN Billing.LineItemSetup LineItemSetup ON LineItem.LineItemSetupKey=LineItemSetup.LineItemSetupKey ");
                balanceQuery.Append(" AND  ");
                balanceQuery.Append(dialect.RenderUpperExpression("LineItemSetup.DELINQUENCYEXEMPTFLAG", "'N'"));
            }

            // These keys are LINEITEMPENDINGSTATESKEY values, so the caller passes state-row keys
            // rather than line item keys.
            balanceQuery.Append(" WHERE LIPS.lineitempendingstateskey in ( " + pendingStateKeys + ")");
            if (PendingStatus != LineItemPendingStatus.Normal)
            {
                balanceQuery.Append(" AND ");
                // Convert.ToChar turns the enum's numeric value into a single character that is
                // compared with LineItem.PENDTYPE. Each status value must therefore equal the
                // character code of its pending type.
                balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PENDTYPE", "'" + Convert.ToChar(PendingStatus) + "'"));
            }

            balanceQuery.Append(" AND (  ");
            balanceQuery.Append("          (  ");
            // The same designator-or-type set as the collections query decides which transactions
            // make up a pending balance.
            balanceQuery.Append(" AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.FinanceCharge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Adjustment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Payment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + ""));
            balanceQuery.Append("                                    )");
            balanceQuery.Append("          ) ");
            balanceQuery.Append("       OR ( AcctTran.TransactionType IN( " + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositCharge + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositPayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.PaymentAppliedDeposit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.Refund + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingCredit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargePayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.ClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.TransferPayment + ""));
            balanceQuery.Append("                                        )");
            balanceQuery.Append("           ) )");
            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the  balance for the lineItems in pendingStates
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="billTypeKey"></param>
        /// <param name="lineItemPendStateKeys"></param>
        /// <returns></returns>
        public string FetchUnPaidBalanceForPendingLineItemsQuery(object accountCriteria, int? billTypeKey, ArrayList lineItemPendStateKeys)
        {
            var balanceQuery = new StringBuilder();
            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;
            var pendingStateKeys = ArrayListToStringValue(lineItemPendStateKeys);

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PendBal ");
            balanceQuery.Append(" FROM Billing.AcctTran AcctTran");

            // The joins are added only when LineItem or BillInner columns are needed: for the
            // PendType test when there are no keys, or for the bill-type filter.
            if (lineItemPendStateKeys == null || billTypeKey.HasValue)
            {
                balanceQuery.Append(" Inner JOIN Billing.LineItem LineItem on accttran.LineItemKey = LineItem.LineItemKey");
                balanceQuery.Append(" Inner JOIN Billing.Bill BillInner on LineItem.Billkey = BillInner.Billkey");
                balanceQuery.Append(" And Accttran.Accountkey = Billinner.Accountkey  ");
            }

            balanceQuery.Append(" WHERE ");

            // With keys, line items are chosen by key alone. Without keys, the dialect's
            // null-aware comparison on PendType against 'N' picks them.
            if (lineItemPendStateKeys != null)
            {
                balanceQuery.Append(" AcctTran.LineItemkey in ( " + pendingStateKeys + ")");
            }
            else
            {
                balanceQuery.Append(dialect.RenderNullExpression("LineItem.PendType", "'N'", ComparisonOperator.NotEqualTo, "'N'"));
            }

            // A bill type with a value at or below NullDefault.IntDefault adds the joins but no
            // filter.
            if (billTypeKey.HasValue)
            {
                if (billTypeKey > Welririx.Core.Business.NullDefault.IntDefault)
                {
                    balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);
                }
            }

            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get Past Due balance for the lineitems in pending state
        /// </summary>
        /// <param name="accountCriteria"></param>
        /// <param name="lineItemPendStateKeys"></param>
        /// <returns></returns>
        public string FetchPastDueBalanceForPendStateLineItemsQuery(object accountCriteria, ArrayList lineItemPendStateKeys)
        {
            var balanceQuery = new StringBuilder();
            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;
            var pendingStateKeys = ArrayListToStringValue(lineItemPendStateKeys);

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PendBal ");
            balanceQuery.Append(" FROM Billing.AcctTran AcctTran");
            // The joins are always present here, because the due-date test needs BillInner.
            balanceQuery.Append(" Inner JOIN Billing.LineItem LineItem on accttran.LineItemKey = LineItem.LineItemKey");
            balanceQuery.Append(" Inner JOIN Billing.Bill BillInner on LineItem.Billkey = BillInner.Billkey");
            balanceQuery.Append(" And Accttran.Accountkey = Billinner.Accountkey  ");
            balanceQuery.Append(" WHERE ");

            if (lineItemPendStateKeys != null)
            {
                balanceQuery.Append(" AcctTran.LineItemkey in ( " + pendingStateKeys + ")");
            }
            else
            {
                balanceQuery.Append(dialect.RenderNullExpression("LineItem.PendType", "'N'", ComparisonOperator.NotEqualTo, "'N'"));
            }
            
            // Only bills due before @TranDate, so this query must run with the date binding.
            balanceQuery.Append(" AND BillInner.DueDate  < @TranDate");
            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Pending Line Items Balance : Get Pending balance for Line Items
        /// </summary>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="currentPendingStateOnly">flag to indicate whether to consider only the current pending states of the line item or all</param>
        /// <param name="lineItemPendingStatus">the LineItemPendingStatus value if currentPendingStateOnly flag is pending</param>
        /// <returns></returns>
        public decimal GetPendingBalanceForLineItems(int accountKey, int billKey, bool currentPendingStateOnly, LineItemPendingStatus lineItemPendingStatus)
        {
			// The pending-state query has no @TranDate, so the flag is cleared.
			_usesTransactionDate = false;

            var accountBalance = GetAccountBalance(FetchPendingBalanceForLineItemsQuery(accountKey, billKey, currentPendingStateOnly, lineItemPendingStatus));
            var lineitemPendingBalance = GetBalance(accountBalance);
            return lineitemPendingBalance;
        }

        /// <summary>
        /// Pending Line Items Balance Query: Get uppaid balance for lineitems
        /// based on Entity Key
        /// </summary>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="currentPendingStateOnly">flag to indicate whether to consider only the current pending states of the line item or all</param>
        /// <param name="lineItemPendingStatus">the LineItemPendingStatus value if currentPendingStateOnly flag is pending</param>
        /// <returns></returns>
        public string FetchPendingBalanceForLineItemsQuery(int accountKey, int billKey, bool currentPendingStateOnly, LineItemPendingStatus lineItemPendingStatus)
        {
			// EntityKey 1 means no specific entity: the switch below then only requires the
			// status's entity column to be above 1.
			return FetchPendingStatesBalanceForLineItemsQuery(accountKey, billKey, 1, currentPendingStateOnly, lineItemPendingStatus);
        }


        /// <summary>
        /// Pending Line Items Balance : Get Pending balance for Line Items
        /// based on Entity Key
        /// </summary>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="EntityKey">PaymentArrangementKey, CollectionsKey, BankruptcyKey, DisputeKey, BudgetBillingKey, AddressLienKey, ParcelLienKey</param>
        /// <param name="currentPendingStateOnly">flag to indicate whether to consider only the current pending states of the line item or all</param>
        /// <param name="lineItemPendingStatus">the LineItemPendingStatus value if currentPendingStateOnly flag is pending</param>
        /// <returns></returns>
        public decimal GetPendingStatesBalanceForLineItems(int accountKey, int billKey, int EntityKey, bool currentPendingStateOnly, LineItemPendingStatus lineItemPendingStatus)
        {
			// Same date-free query as GetPendingBalanceForLineItems, with a chosen entity key.
			_usesTransactionDate = false;

            var accountBalance = GetAccountBalance(FetchPendingStatesBalanceForLineItemsQuery(accountKey, billKey, EntityKey, currentPendingStateOnly, lineItemPendingStatus));
            var lineitemPendingBalance = GetBalance(accountBalance);
            return lineitemPendingBalance;
        }

        /// <summary>
        /// Pending Line Items Balance Query: Get uppaid balance for lineitems
        /// based on Entity Key
        /// </summary>
        /// <param name="accountKey"></param>
        /// <param name="billKey"></param>
        /// <param name="EntityKey">PaymentArrangementKey, CollectionsKey, BankruptcyKey, DisputeKey, BudgetBillingKey, AddressLienKey, ParcelLienKey</param>
        /// <param name="currentPendingStateOnly">flag to indicate whether to consider only the current pending states of the line item or all</param>
        /// <param name="lineItemPendingStatus">the LineItemPendingStatus value if currentPendingStateOnly flag is pending</param>
        /// <returns></returns>
        public string FetchPendingStatesBalanceForLineItemsQuery(int accountKey, int billKey, int EntityKey, bool currentPendingStateOnly, LineItemPendingStatus lineItemPendingStatus)
        {

            var balanceQuery = new StringBuilder();

            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PendingDue  ");
            balanceQuery.Append(" FROM Billing.Bill BillInner  ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON BillInner.BillKey = LineItem.BillKey ");
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
            // The inner join to Payment keeps only transactions tied to a payment whose Status is
            // not REVERS.
            balanceQuery.Append(" INNER JOIN Billing.Payment Payment ON (Payment.PayKey = AcctTran.PayKey)  AND ");

            balanceQuery.Append(dialect.RenderUpperExpression("Payment.Status", ComparisonOperator.NotEqualTo, "'REVERS'"));
            balanceQuery.Append(" INNER JOIN  ( ");
            balanceQuery.Append(" SELECT LINEITEMKEY, COLLECTIONSKEY, ADDRESSLIENKEY, PARCELLIENKEY,PAYMENTARRANGEMENTKEY, BANKRUPTCYKEY, DISPUTEKEY, BUDGETBILLINGKEY ");
            balanceQuery.Append(" FROM BILLING.LINEITEMPENDINGSTATES LIPendingState  ");
            // Picks each line item's latest pending-state row and excludes state key 1.
            balanceQuery.Append(" WHERE LIPendingState.LINEITEMPENDINGSTATESKEY =");
            balanceQuery.Append(" ( SELECT MAX(LINEITEMPENDINGSTATESKEY) FROM BILLING.LINEITEMPENDINGSTATES LPS WHERE LPS.LINEITEMKEY = LIPendingState.LINEITEMKEY ) AND ");
            balanceQuery.Append(" LIPendingState.LINEITEMPENDINGSTATESKEY > 1 ");
            
            // A key above 1 pins one entity; otherwise any row with that entity column above 1
            // counts. Variant maps to BUDGETBILLINGKEY. Statuses without a case, such as Normal,
            // add no entity condition.
            switch(lineItemPendingStatus)
            {
                case LineItemPendingStatus.PaymentArrangement :
                    {
                        if (EntityKey > 1)
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.PAYMENTARRANGEMENTKEY = " +EntityKey );
                        }
                        else
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.PAYMENTARRANGEMENTKEY > 1 ");
                        }
                        break;
                    }
                case LineItemPendingStatus.AddressLien:
                    {
                        if (EntityKey > 1)
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.ADDRESSLIENKEY = " + EntityKey);
                        }
                        else
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.ADDRESSLIENKEY > 1 ");
                        }
                        break;
                    }
                case LineItemPendingStatus.ParcelLien:
                    {
                        if (EntityKey > 1)
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.PARCELLIENKEY = " + EntityKey);
                        }
                        else
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.PARCELLIENKEY > 1 ");
                        }
                        break;
                    }
                case LineItemPendingStatus.Bankruptcy:
                    {
                        if (EntityKey > 1)
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.BANKRUPTCYKEY = " + EntityKey);
                        }
                        else
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.BANKRUPTCYKEY > 1 ");
                        }
                        break;
                    }
                case LineItemPendingStatus.Collections:
                    {
                        if (EntityKey > 1)
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.COLLECTIONSKEY = " + EntityKey);
                        }
                        else
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.COLLECTIONSKEY > 1 ");
                        }
                        break;
                    }
                case LineItemPendingStatus.Variant:
                    {
                        if (EntityKey > 1)
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.BUDGETBILLINGKEY = " + EntityKey);
                        }
                        else
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.BUDGETBILLINGKEY > 1 ");
                        }
                        break;
                    }
                case LineItemPendingStatus.Dispute:
                    {
                        if (EntityKey > 1)
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.DISPUTEKEY = " + EntityKey);
                        }
                        else
                        {
                            balanceQuery.Append("\t\t\tAND LIPendingState.DISPUTEKEY > 1 ");
                        }
                        break;
                    }
              
            }
            
            balanceQuery.Append("  ) LIPS ON LineItem.LineItemKey = LIPS.LineItemKey");

            balanceQuery.Append(" WHERE ");
            // Only unpaid, posted bills and, further down, unpaid line items count.
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.PAIDSTAT", "'N'"));
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.POSTEDFLAG", "'Y'"));

            // The PENDTYPE check is added only for a status other than Normal when
            // currentPendingStateOnly is true. Otherwise, line items that have left that state
            // still count through their latest state row.
            if (lineItemPendingStatus != LineItemPendingStatus.Normal)
            {
                if (currentPendingStateOnly)
                {
                    balanceQuery.Append(" AND ");
                    balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PENDTYPE", "'" + Convert.ToChar(lineItemPendingStatus) + "'"));
                }
            }

            balanceQuery.Append(" AND (  ");
            balanceQuery.Append("          (  ");
            balanceQuery.Append(" AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.FinanceCharge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Adjustment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Payment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + ""));
            balanceQuery.Append("                                             )");
            balanceQuery.Append("          ) ");
            balanceQuery.Append("       OR ( AcctTran.TransactionType IN( " + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositCharge + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositPayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.PaymentAppliedDeposit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.Refund + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingCredit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargePayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.ClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.TransferPayment + ""));
            balanceQuery.Append("                                        )");
            balanceQuery.Append("           ) )");
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PAIDSTAT", "'N'"));

            // The account and bill filters apply only to keys above 1, so passing 1 for either
            // removes that filter.
            if (accountKey > 1)
            {
                balanceQuery.Append(" AND AcctTran.AccountKey = " + accountKey);
            }

            if (billKey > 1)
            {
                balanceQuery.Append(" AND BillInner.BillKey = " + billKey);
            }

            return balanceQuery.ToString();
        }

        public string FetchCollLienEligibleAccountQuery(bool excludeDelinquencyExempt)
        {
            var balanceQuery = new StringBuilder();
            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            // Returns one row per qualifying transaction, not a sum, with the latest pending-state
            // entity keys beside each row.
            balanceQuery.Append(" Select Acct.ACCOUNTKEY,Acct.ACCOUNTNUMBER, Acct.BUDGETBILLINGFLAG, LineItem.LINEITEMKEY,AcctTran.TRANAMT, LIPS.COLLECTIONSKEY,LIPS.ADDRESSLIENKEY, ");
            balanceQuery.Append("LIPS.PARCELLIENKEY,LIPS.PAYMENTARRANGEMENTKEY, LIPS.BANKRUPTCYKEY, LIPS.DISPUTEKEY, LIPS.BUDGETBILLINGKEY  ");
            balanceQuery.Append(" FROM Billing.Bill BillInner  ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON BillInner.BillKey = LineItem.BillKey ");
            balanceQuery.Append(" INNER JOIN Billing.LineItemSetup LineItemSetup ON LineItem.LineItemSetupKey=LineItemSetup.LineItemSetupKey  ");
            // When true, delinquency-exempt setups are dropped, and the due-date condition below
            // is added as well.
            if (excludeDelinquencyExempt)
            {
                balanceQuery.Append(" AND  ");
                balanceQuery.Append(dialect.RenderUpperExpression("LineItemSetup.DELINQUENCYEXEMPTFLAG", "'N'"));
            }
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
            balanceQuery.Append(" INNER JOIN Billing.Payment Payment ON (Payment.PayKey = AcctTran.PayKey)  AND  ");
            balanceQuery.Append(dialect.RenderUpperExpression("Payment.Status", ComparisonOperator.NotEqualTo, "'REVERS'"));
            balanceQuery.Append(" INNER JOIN Billing.Account Acct ON (AcctTran.AccountKey = Acct.AccountKey) ");
            balanceQuery.Append(" AND BillInner.AccountKey = Acct.AccountKey ");

            // The LEFT OUTER JOIN keeps line items that have no pending-state row; their entity
            // columns come back null.
            balanceQuery.Append(" LEFT OUTER JOIN  ( ");
            balanceQuery.Append(" SELECT LINEITEMKEY, COLLECTIONSKEY, ADDRESSLIENKEY, PARCELLIENKEY,PAYMENTARRANGEMENTKEY, BANKRUPTCYKEY, DISPUTEKEY, BUDGETBILLINGKEY ");
            balanceQuery.Append(" FROM BILLING.LINEITEMPENDINGSTATES LIPendingState  ");
            balanceQuery.Append(" WHERE LIPendingState.LINEITEMPENDINGSTATESKEY =");
            balanceQuery.Append(" ( SELECT MAX(LINEITEMPENDINGSTATESKEY) FROM BILLING.LINEITEMPENDINGSTATES LPS WHERE LPS.LINEITEMKEY = LIPendingState.LINEITEMKEY ) AND LIPendingState.LINEITEMPENDINGSTATESKEY > 1 ");
            balanceQuery.Append("  ) LIPS ON LineItem.LineItemKey = LIPS.LineItemKey");

            balanceQuery.Append(" WHERE ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.PAIDSTAT", "'N'"));
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("BillInner.POSTEDFLAG", "'Y'"));
            if (excludeDelinquencyExempt)
            {
                // @PastDueDate appears only when excludeDelinquencyExempt is true, so the caller
                // must bind it in that case, along with @TranDate.
                balanceQuery.Append(" AND BillInner.DueDate < @PastDueDate ");
            }
            balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");
            balanceQuery.Append(" AND (  ");
            balanceQuery.Append("          (  ");
            balanceQuery.Append(" AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.FinanceCharge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Adjustment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Payment + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + ""));
            balanceQuery.Append("                                             )");
            balanceQuery.Append("          ) ");
            balanceQuery.Append("       OR ( AcctTran.TransactionType IN( " + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositCharge + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositPayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.PaymentAppliedDeposit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.Refund + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingCredit + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.DepositClosingChargePayment + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.ClosingChargeReverse + "") + "," + (int)Enum.Parse(typeof(TransactionType), "" + TransactionType.TransferPayment + ""));
            balanceQuery.Append("                                        )");
            balanceQuery.Append("           ) )");
            balanceQuery.Append(" AND ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PAIDSTAT", "'N'"));

            return balanceQuery.ToString();
        }

        /// <summary>
        /// Fetches the sql query to get the current due balance for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <param name="delinquentDate"></param>
        /// <param name="billTypeKey"></param>
        /// <param name="isPropertyBased"></param>
        /// <returns>sub query</returns>
		private string FetchCurrentUnpaidBalanceQueryForTransfer(object accountCriteria, string delinquentDate, int billTypeKey, bool isPropertyBased)
        {
            var balanceQuery = new StringBuilder();
            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            // The column alias follows the flag so it matches the name given in the
            // multiple-balance query.
            if (isPropertyBased)
            {
                balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As PropertyBasedCurrentUnpaid ");
            }
            else
            {
                balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As NonPropertyBasedCurrentUnpaid ");
            }

            balanceQuery.Append(" FROM Billing.Bill BillInner ");
            balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON (BillInner.BillKey = LineItem.BillKey) ");
            balanceQuery.Append(" INNER JOIN BILLING.LINEITEMSETUP LineItemSetup ON LineItemSetup.LineItemSetupKey = LineItem.LineItemSetupKey ");
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
            balanceQuery.Append(" WHERE ");
            balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));
            // LineItemKey > 1 leaves out unbilled transactions; those are covered by the one-off
            // charge query.
            balanceQuery.Append(" AND AcctTran.LineItemKey > 1");

            // The two branches differ only in Equal versus NotEqualTo on the same null-defaulted
            // flag. The property-based and non-property-based columns therefore split the same
            // rows between them.
            if (isPropertyBased)
            {
                balanceQuery.Append(" AND ");
                balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.Equal,"'N'"));
            }
            else
            {
                balanceQuery.Append(" AND ");
               balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.NotEqualTo,"'N'"));
            }

            if (billTypeKey > Welririx.Core.Business.NullDefault.IntDefault)
            {
                balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);
            }

            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

            balanceQuery.Append(" AND ( ");
            // delinquentDate is SQL text here. Bills with a null due date also count as current.
            balanceQuery.Append(" ( ( BillInner.DueDate >= " + delinquentDate + " OR BillInner.DueDate IS NULL ) ");

            balanceQuery.Append(" AND AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + "") + ")");
            balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate ) ");
            balanceQuery.Append(" OR ");
            // The second branch counts rows of setups with TYPEINDICATOR 1 and
            // OneoffOptionINDICATOR 2 whatever their due date or designator, as long as they are
            // dated up to @TranDate.
            balanceQuery.Append(" ( LineItemSetup.TYPEINDICATOR = 1 AND LineItemSetup.OneoffOptionINDICATOR = 2 ");
            balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate ) )");

            return balanceQuery.ToString();

        }

        /// <summary>
        /// Fetches the sql query to get the one off charge balance for the account
        /// </summary>
        /// <param name="accountCriteria">Account Criteria</param>
        /// <param name="isPropertyBased"></param>
        /// <returns>sub query</returns>
        private string FetchOneOffChargeBalanceQueryForTransfer(object accountCriteria, bool isPropertyBased)
        {
            var balanceQuery = new StringBuilder();
            var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

            if (isPropertyBased)
            {
                balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As PropertyBasedOneOffCharge ");
            }
            else
            {
                balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As NonPropertyBasedOneOffCharge ");
            }
            
            balanceQuery.Append(" FROM Billing.OneOffCharge OneOffCharge ");
            balanceQuery.Append(" INNER JOIN BILLING.LINEITEMSETUP LineItemSetup ON LineItemSetup.LineItemSetupKey = OneOffCharge.LineItemSetupKey ");
            balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.OneOffChargeKey = OneOffCharge.OneOffChargeKey) ");
            // 1+0 evaluates to 1, so this selects the same key as the other unbilled queries.
            balanceQuery.Append(" WHERE  AcctTran.LineItemKey = 1+0 ");

            if (isPropertyBased)
            {
                balanceQuery.Append(" AND ");
                balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.Equal, "'N'"));
            }
            else
            {
                balanceQuery.Append(" AND ");
                balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.NotEqualTo, "'N'"));
            }

            balanceQuery.Append(" AND AcctTran.OneoffChargeKey > 1");
            balanceQuery.Append(" AND  ");
            // Only one-off charges that are not fully paid count, and only their Charge, Discount
            // and Rebate rows.
            balanceQuery.Append(dialect.RenderUpperExpression("OneoffCharge.FullyPaidStat", "'N'"));
            balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);
            balanceQuery.Append(" AND AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + "") + ")");
            balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");

            return balanceQuery.ToString();
        }

		/// <summary>
		/// Fetches the application fee balance for transfer.
		/// </summary>
		/// <param name="accountCriteria">The account criteria.</param>
		/// <param name="isPropertyBased">if set to <c>true</c> [is property based].</param>
		/// <returns></returns>
		private string FetchApplicationFeeBalanceQueryForTransfer(object accountCriteria, bool isPropertyBased)
		{
			var balanceQuery = new StringBuilder();
			var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

			if (isPropertyBased)
			{
				balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As PropertyBasedAPFEE ");
			}
			else
			{
				balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As NonPropertyBasedAPFEE ");
			}

			// Fees reach LineItemSetup through CDR.FeeTypeLineItemSetup; the bill-type joins then
			// require a bill type of the setup's billing family.
			balanceQuery.Append(" FROM CDR.APFEE APFEE ");
			balanceQuery.Append(" INNER JOIN CDR.FeeTypeLineItemSetup FTLIS ON FTLIS.FeeTypeKey = ApFee.ApFeeTypeKey ");
			balanceQuery.Append(" INNER JOIN BILLING.LINEITEMSETUP LineItemSetup ON LineItemSetup.LineItemSetupKey = FTLIS.LineItemSetupKey  ");
			balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON AcctTran.AppFeeKey = ApFee.ApFeeKey  ");
			balanceQuery.Append(" INNER JOIN Billing.BillTypeLineItemsetup BTLIS ON BTLIS.LineItemSetupKey = LineItemSetup.LineItemSetupKey");
			balanceQuery.Append(" INNER JOIN Billing.BillType BT ON LineItemSetup.BillingFamily = BT.BillingFamily");
			balanceQuery.Append(" WHERE AcctTran.LineItemKey = 1+0 ");
            balanceQuery.Append(" AND AcctTran.AppFeeKey > 1 ");

			if (isPropertyBased)
			{
				balanceQuery.Append(" AND ");
				balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.Equal, "'N'"));
			}
			else
			{
				balanceQuery.Append(" AND ");
				balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.NotEqualTo, "'N'"));
			}

			balanceQuery.Append(" AND FTLIS.CDRProdFamily = ApFee.CDRProdFamily");
			balanceQuery.Append(" AND FTLIS.FeeTypeKey = ApFee.ApFeeTypeKey");
			balanceQuery.Append(" AND ");
			balanceQuery.Append(dialect.RenderUpperExpression("ApFee.Stat", ArrayComparisonOperator.AnyOf, new[] { "'U'", "'I'" }));
			balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);
			balanceQuery.Append(" AND BTLIS.BillTypeKey = BT.BillTypeKey ");
			// Only bill types in effect on @TranDate count, and a null ExpDate means no end date.
			balanceQuery.Append(" AND BT.EffDate <= @TranDate");
			balanceQuery.Append(" AND (BT.ExpDate is null or BT.ExpDate >= @TranDate ) ");
			balanceQuery.Append(" AND AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + "") + ")");
			balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");

			return balanceQuery.ToString();
		}

		/// <summary>
		/// Fetches the sql query to get the penalty balance for the account
		/// </summary>
		/// <param name="accountCriteria">Account Criteria</param>
		/// <param name="billTypeKey"></param>
		/// <param name="isPropertyBased"></param>
		/// <returns>sub query</returns>
		private string FetchPenaltyBalanceQueryForTransfer(object accountCriteria, int billTypeKey, bool isPropertyBased)
		{
			var balanceQuery = new StringBuilder();
			var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

			if (isPropertyBased)
			{
				balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As PropertyBasedPenalty ");
			}
			else
			{
				balanceQuery.Append(" SELECT " + _isNull + "(SUM(TranAmt), 0.0) As NonPropertyBasedPenalty ");
			}
			// Unlike FetchPenaltyBalanceQuery, this has no reverse-flag filter and no bill-1
			// exclusion.
			balanceQuery.Append(" FROM Billing.Bill BillInner INNER JOIN Billing.LineItem LineItem ON (BillInner.BillKey = LineItem.BillKey) ");
			balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
			balanceQuery.Append(" INNER JOIN BILLING.LINEITEMSETUP LineItemSetup ON LineItemSetup.LineItemSetupKey = LineItem.LineItemSetupKey ");
			balanceQuery.Append(" WHERE ");
			balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));

			if (isPropertyBased)
			{
				balanceQuery.Append(" AND ");
				balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.Equal, "'N'"));
			}
			else
			{
				balanceQuery.Append(" AND ");
				balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.NotEqualTo, "'N'"));
			}

			// Filters on bill type only above NullDefault.IntDefault.
			if (billTypeKey > Welririx.Core.Business.NullDefault.IntDefault)
			{
				balanceQuery.Append(" AND BillInner.BillTypeKey = " + billTypeKey);

			}

			balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");
			balanceQuery.Append(" AND AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.FinanceCharge + "") + ")");
			balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

			return balanceQuery.ToString();
		}

		/// <summary>
		/// Fetches the sql query to get the past due balance for the account
		/// </summary>
		/// <param name="accountCriteria">Account Criteria</param>
		/// <param name="pastDueDate"></param>
		/// <param name="billTypeKey"></param>
		/// <param name="isPropertyBased"></param>
		/// <returns>sub query</returns>
		private string FetchPastDueBalanceQueryForTransfer(object accountCriteria, string pastDueDate, int billTypeKey, bool isPropertyBased)
		{
			// Past due for transfer includes LateFee and FinanceCharge as well as Charge, Discount
			// and Rebate. Those penalty rows are also summed by the penalty transfer query.
			var balanceQuery = new StringBuilder();
			var dialect = UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect;

			if (isPropertyBased)
			{
				balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As PropertyBasedPastDue ");
			}
			else
			{
				balanceQuery.Append(" SELECT  " + _isNull + "(SUM(TranAmt), 0.0) As NonPropertyBasedPastDue ");
			}

			balanceQuery.Append(" FROM Billing.Bill Bill  ");
			balanceQuery.Append(" INNER JOIN Billing.LineItem LineItem ON Bill.BillKey = LineItem.BillKey ");
			balanceQuery.Append(" INNER JOIN Billing.LineItemSetup LineItemSetup ON LineItem.LineItemSetupKey=LineItemSetup.LineItemSetupKey ");
			balanceQuery.Append(" AND ");
			// Delinquency-exempt setups are dropped in the join, as in the other past-due queries.
			balanceQuery.Append(dialect.RenderUpperExpression("LineItemSetup.DELINQUENCYEXEMPTFLAG", "'N'"));
			balanceQuery.Append(" INNER JOIN Billing.AcctTran AcctTran ON (AcctTran.LineItemKey = LineItem.LineItemKey) ");
			balanceQuery.Append(" WHERE ");
			balanceQuery.Append(dialect.RenderUpperExpression("LineItem.PendType", "'N'"));

			if (isPropertyBased)
			{
				balanceQuery.Append(" AND ");
				balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.Equal, "'N'"));
			}
			else
			{
				balanceQuery.Append(" AND ");
				balanceQuery.Append(dialect.RenderNullExpression("LineItemSetup.PROPERTYBASEDFLAG", "'Y'", ComparisonOperator.NotEqualTo, "'N'"));
			}

			if (billTypeKey > Welririx.Core.Business.NullDefault.IntDefault)
			{
				balanceQuery.Append(" AND Bill.BillTypeKey = " + billTypeKey);
			}

			// pastDueDate is SQL text: a quoted literal or an expression prepared by
			// RefineDueDate.
			balanceQuery.Append(" AND Bill.DueDate < " + pastDueDate + "");
			balanceQuery.Append(" AND AcctTran.TranDate <= @TranDate");
			balanceQuery.Append(" AND AcctTran.TransactionDesignator IN (" + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.LateFee + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.FinanceCharge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Charge + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Discount + "") + "," + (int)Enum.Parse(typeof(TransactionDesignator), "" + TransactionDesignator.Rebate + "") + ")");
			balanceQuery.Append(" AND AcctTran.AccountKey = " + accountCriteria);

			return balanceQuery.ToString();
		}

        /// <summary>
        /// Gets the account's balance
        /// </summary>
        /// <param name="balanceQuery"></param>
        /// <returns></returns>
        private DataSet GetAccountBalance(string balanceQuery)
        {
            // The flag is read here and nowhere else, so it only matters at the moment a query
            // runs.
            if (_usesTransactionDate)
            {
                return GetAccountBalance(balanceQuery, _balanceParameters);
            }

            // Resetting before running means the next call gets the date binding unless it clears
            // the flag again.
            _usesTransactionDate = true;
            return GetAccountBalance(balanceQuery, null);
        }

        /// <summary>
        /// Gets the account's balance
        /// </summary>
        /// <param name="balanceQuery"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        private DataSet GetAccountBalance(string balanceQuery, DBParameterCollection parameters)
        {
            var data = new DataSet();
            var result = Result.Success;

            // A null collection selects the overload without parameters; the query text must then
            // contain no placeholders.
            if (parameters != null)
            {
                result += DatabaseOperations.ExecuteSelectQuery(balanceQuery, parameters, _accessUser, ref data);
            }
            else
            {
                result += DatabaseOperations.ExecuteSelectQuery(balanceQuery, _accessUser, ref data);
            }

            if (result.HasFailed)
            {
                // A failed query throws ResultException, so Get methods never return a default
                // value for a database failure.
                throw new ResultException(result);
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Get the databse function based on the database provider
        /// </summary>
        /// <returns></returns>
        private string GetNullCheckClause()
        {
            // Gives the same mapping as the constructor's choice for _isNull, returned for use as
            // a String.Format argument.
            var nullFunction = NullDefault.StringDefault;

            if (_accessUser.GetProvider().PlatformVendor == PlatformVendor.SqlServer)
            {
                nullFunction = "ISNULL";
            }
            else if (_accessUser.GetProvider().PlatformVendor == PlatformVendor.Oracle)
            {
                nullFunction = "NVL";
            }

            return nullFunction;
        }

        /// <summary>
        /// To form the PastDueDate string with Single quote and also check if the input date string is an expression
        /// </summary>
        /// <param name="pastDueDate"></param>
        /// <returns></returns>
		private string RefineDueDate(string pastDueDate)
		{
			// The tests trim, but the wrap does not, so leading spaces stay inside the quotes. A
			// plain value v becomes 'v'. Text that starts with ( after trimming, such as a
			// sub-query, or that is already quoted is returned unchanged.
			if (!pastDueDate.Trim().StartsWith("(", StringComparison.OrdinalIgnoreCase) && !pastDueDate.Trim().StartsWith("'", StringComparison.OrdinalIgnoreCase))
			{
				pastDueDate = "'" + pastDueDate + "'";
			}

			return pastDueDate;
		}

        /// <summary>
        /// Convert list into comma seperated values
        /// </summary>
        /// <param name="accounts"></param>
        /// <returns></returns>
        public string ArrayListToStringValue(ArrayList accounts)
        {
            // Appends each element's text with commas between them: 4, 8 and 15 give "4,8,15". A
            // null or empty list gives an empty string.
            var strState = new StringBuilder();

            if (accounts != null)
            {
                for (var count = 0; count < accounts.Count; count++)
                {
                    strState.Append(accounts[count]);

                    if (count != accounts.Count - 1)
                    {
                        strState.Append(",");
                    }
                }
            }

            return strState.ToString();
        }

        /// <summary>
        /// Gets the balance from a dataset.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetBalance(DataSet data)
        {
            // Exactly one row returns the first column cast to decimal, so the provider must
            // return that column as decimal. Zero or several rows return
            // NullDefault.DecimalDefault. The DataSet must contain at least one table.
            if (data.Tables[0].Rows.Count == 1)
            {
                return (decimal)data.Tables[0].Rows[0][0];
            }
            else
            {
                return NullDefault.DecimalDefault;
            }
        }
	}
}
