/*
 * Builds the SQL text used by billing runs, budget billing plans and settlements. Subclasses
 * supply the abstract query properties, and the virtual members give default text they may
 * override. Provider.Dialect, or Dialect.Current in two members, fills in the dialect-specific
 * pieces: the null-substitution function, upper-cased comparisons and date arithmetic. Named
 * parameters such as @BillRunKey and @BillTypeKey stay in the text for the caller to bind. A few
 * members leave format placeholders for the caller to fill, and a few place a caller-supplied key
 * list straight into an IN (...) list.
 */
using Welririx.Core.Data;
using Welririx.Core.Data.Provider.Dialect;
using System.Text;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>
    /// Derived from QueryService, which supplies Provider. Nothing in this class reads the abstract
    /// members below, so each subclass must return complete, runnable text for every one of them.
    /// </summary>
    public abstract class BillingQueryService : QueryService
    {
        protected const string updateDepDueAmount = @"
UPDATE BILLING.BILL
SET    DEPDUEAMT = (SELECT {0}(SUM(TranAmt), 0.0) AS DEPDUEAMT
                    FROM   Billing.Bill BillInner
                           INNER JOIN Billing.LineItem LineItem
                             ON BillInner.BillKey = LineItem.BillKey
                           INNER JOIN Billing.DepTran DepTran
                             ON ( DepTran.LineItemKey = LineItem.LineItemKey
                                  AND BillInner.AccountKey = DepTran.AccountKey )
                    WHERE  TRANDTTM <= @TranDate
                           AND DepTran.TransactionDesignator = 3
                           AND BillInner.AccountKey = Bill.AccountKey
						   AND BillInner.BillTypeKey = @BillTypeKey
                           AND UPPER(BillInner.ReverseFlag) = @ReverseFlag
                           AND UPPER(LineItem.PendType) = @PendType)
WHERE  BILL.BillRunKey = @BillRunKey
       AND BILL.BatchIdentifier = @BatchIdentifier
	   AND BILL.BillTypeKey = @BillTypeKey
";
        /// <summary>
        /// Abstract members return statements that a subclass must provide. This class only
        /// declares them.
        /// </summary>
        public abstract string[] UpdateBillAmountQuery { get; }

        public abstract string UpdateOverAmtQuery { get; }

        /// <summary>
        /// {0} is the null-substitution function, filled in by UpdateFinalBillAmountQuery. Each run
        /// adds OVERAMT and DEPDUEAMT onto the stored BILLAMT, so running it twice counts them
        /// twice. DEPDUEAMT and OVERAMT must be set before this runs, or they are left out.
        /// Example: BILLAMT 100, OVERAMT NULL, DEPDUEAMT 25 gives 125. Unlike the deposit-due
        /// update, it does not filter on BillTypeKey.
        /// </summary>
        protected const string updateFinalBillAmountQuery = @"
UPDATE BILLING.BILL
SET    BILLAMT = {0}(BILLAMT, 0.0) + {0}(OVERAMT, 0.0) + {0}(DEPDUEAMT, 0.0)
WHERE  BILL.BillRunKey = @BillRunKey
       AND BILL.BatchIdentifier = @BatchIdentifier 
";
        public virtual string UpdateDepDueQuery
        {
            get
            {
                // string.Format replaces every {0}. The SQL has no other braces, and adding
                // literal braces to updateDepDueAmount would make Format throw.
                return string.Format(updateDepDueAmount, Provider.Dialect.RenderNullFunction());
            }
        }

        public abstract string PrincipalTotalForPastNBillsQuery { get; }

        public abstract string BudgetedTotalForPastNBillsQuery { get; }

        public abstract string GetLastNBillsKey { get; }

        public abstract string HasEarlierBills { get; }

        public abstract string HasUnpostedBills { get; }

        public abstract string HasDelinquentBills { get; }

        public abstract string HasReversedBills { get; }

        public abstract string HasPaymentApplied { get; }

        public abstract string GetIndexOverrideHint { get; }

        public abstract string IsReadingForDifferentLocation { get; }

        public abstract string IsLatestPenaltyRun { get; }

        public abstract string UpdateCumulativeVarianceForBillRun { get; }

        public abstract string InsertSettlementTransactions { get; }

        public abstract string UpdateSettlementSchedulesLineItemKey { get; }

        /// <summary>
        /// Counts pending-state rows on line items of the account's bills of the given type where
        /// Disputekey &gt; 1 and the upper-cased PAIDSTAT equals 'N'. A non-zero result means at
        /// least one such unpaid disputed line item exists. The dialect's upper-case comparison is
        /// concatenated as the last condition of the WHERE.
        /// </summary>
        public virtual string DisputedLineItemPendingStates
        {
            get
            {
                return @"
                    select count(1)
              from BILLING.LINEITEMPENDINGSTATES LINEITEMPENDINGSTATES
              join BILLING.LINEITEM LINEITEM
                on LINEITEMPENDINGSTATES.LineItemKey = LINEITEM.LineItemKey
              join BILLING.Bill Bill
                on LINEITEM.BillKey = Bill.BillKey
             where Bill.AccountKey = @AccountKey
               AND Bill.BillTypeKey = @BillTypeKey
               AND LINEITEMPENDINGSTATES.Disputekey > 1 
                     AND " + Provider.Dialect.RenderUpperExpression("LINEITEM.PAIDSTAT", "'N'");
            }
        }

        public virtual string ValidateResumeBillRunQuery
        {
            get
            {
                return $@"
                        SELECT count(0)
                          from billing.billrun billrun
                         where billrun.billrunkey = @BillRunKey
                           AND EXISTS (select 0
                                  from billing.bill
                                 where billrunkey = billrun.billrunkey
                                   AND {Welririx.Core.Data.Provider.Dialect.Dialect.Current.RenderUpperExpression("Postedflag", "'Y'")})
                           AND EXISTS
                         (select 0
                                  from billing.bill
                                 where billrunkey = billrun.billrunkey
                                   AND ((BILLAMT = 0 AND BILLTO IS NULL) OR {Welririx.Core.Data.Provider.Dialect.Dialect.Current.RenderUpperExpression("Postedflag", "'N'")}))";
            }
        }

        public virtual string UpdatePreviousBillAmountQuery
        {
            get
            {
                // Replace is used instead of string.Format, so each token is swapped independently
                // and literal braces elsewhere would not cause errors. For bills with
                // PreviousBillKey greater than 1, it copies the previous bill's BillAmt into
                // PRIORBILLAMT. The null function covers a NULL BillAmt. If the previous bill row
                // is missing, the subquery returns no row and PRIORBILLAMT becomes NULL.
                return
                    @"UPDATE BILLING.BILL
SET PRIORBILLAMT = (select {0}(BillInner.BillAmt,0.0) from Billing.Bill BillInner where BillInner.BillKey = Bill.PreviousBillKey)
WHERE BILL.PreviousBillKey > 1
	AND {1} = @ReverseFlag
	AND {2} = @PostedFlag	
	AND BillTypeKey = @BillTypeKey
	AND BillRunKey = @BillRunKey
	AND BatchIdentifier = @BatchIdentifier ".
                        Replace("{0}", Welririx.Core.Data.Provider.Dialect.Dialect.Current.RenderNullFunction()).
                        Replace("{1}", Welririx.Core.Data.Provider.Dialect.Dialect.Current.RenderUpperFunction("ReverseFlag")).
                        Replace("{2}", Welririx.Core.Data.Provider.Dialect.Dialect.Current.RenderUpperFunction("PostedFlag")); }
        }

        public virtual string UpdateFinalBillAmountQuery
        {
            get
            {
                // Fills every {0} in updateFinalBillAmountQuery with the dialect's null function
                // name, which is applied to each of the three amounts.
                return string.Format(updateFinalBillAmountQuery, Provider.Dialect.RenderNullFunction());
            }
        }

        public virtual string LoadCycleRoutesQuery
        {
            get
            {
                // The text is returned with {0}, {1} and {2} still unfilled. The caller must
                // format in the route id alias, the reading cycle alias and a WHERE condition
                // before running it. Grouping by AccountKey yields one row per account. Left joins
                // keep accounts with no route, and those rows get NULL route and cycle. When an
                // account has several routes, MAX picks the highest route id and the highest cycle
                // separately, so the two values may come from different routes.
                return
                    " SELECT \r\n" +
                    "                                                MAX( A.AccountKey ) AccountKey, MAX(E.Routeid) {0},  MAX(E.ReadingCycle) {1} \r\n" +
                    "                                             FROM \r\n" +
                    "                                                billing.Account A \r\n" +
                    "                                                LEFT OUTER Join billing.AccountService B on A.AccountKey=B.Accountkey \r\n" +
                    "                                                LEFT OUTER Join billing.AccountServicePosition C On B.AccountServicekey=C.AccountServicekey \r\n" +
                    "                                                LEFT OUTER Join MeterManagement_Water.RTADDR D on   C.Addrkey= D.Addrkey and C.Position=D.Position \r\n" +
                    "                                                LEFT OUTER Join  MeterManagement_Water.Route E on D.Routekey=E.RouteKey \r\n" +
                    "                                            WHERE\t\r\n" +
                    "                                                {2}\r\n" +
                    "                                            Group By \r\n" +
                    "                                                A.AccountKey ";
            }
        }

        public virtual string BillRunStart
        {
            get
            {
                // Returns the name of a stored procedure, not SQL text, so the caller must run it
                // as a procedure call.
                return "BILLING.USP_BILLRUN_START";
            }
        }

        public virtual string CycleBillsCountQuery
        {
            get
            {
                // Counts the account's bills of the bill type dated strictly before @CurrentDate.
                // REVERSEFLAG, POSTEDFLAG and INTERIMFLAG are compared directly, not upper-cased,
                // so the parameter values must match the stored case.
                return
                    " \r\n" +
                    "                            select COUNT(1)\r\n" +
                    "                      from billing.bill\r\n" +
                    "                     where REVERSEFLAG = @ReverseFlag\r\n" +
                    "                       and POSTEDFLAG = @PostedFlag\r\n" +
                    "                       and INTERIMFLAG = @InterimFlag\r\n" +
                    "                       and ACCOUNTKEY = @AccountKey\r\n" +
                    "                       and BILLTYPEKEY = @BillTypeKey\r\n" +
                    "                       and BILLDATE < @CurrentDate ";
            }
        }

        public virtual string GetBudgetBillingDefaultEnrollmentBillType
        {
            get
            {
                // Returns the distinct bill type rows linked to the account's services through
                // their service options, line item setups and bill type setups, limited to
                // BILLINGFAMILY 4. DISTINCT collapses duplicates when several services reach the
                // same bill type.
                return " \r\n" +
                    "                            select distinct billtype.*\r\n" +
                    "                      from billing.account a\r\n" +
                    "                    INNER JOIN BILLING.ACCOUNTSERVICE AccountService\r\n" +
                    "                        ON AccountService.AccountKey = a.accountkey\r\n" +
                    "                    INNER JOIN BILLING.SERVICEOPTIONS ServiceOptions\r\n" +
                    "                        ON ServiceOptions.ServiceOptionsKey = AccountService.ServiceOptionsKey\r\n" +
                    "                    INNER JOIN BILLING.ADDRESSSERVICE AddrService\r\n" +
                    "                        ON AccountService.AddressServiceKey = AddrService.AddressServiceKey\r\n" +
                    "                    INNER JOIN Billing.LineItemSetup LISU\r\n" +
                    "                        ON LISU.ServiceOptionsKey = ServiceOptions.ServiceOptionsKey\r\n" +
                    "                    INNER JOIN Billing.BillTypeLineItemSetup BTLISU\r\n" +
                    "                        ON BTLISU.LineItemSetupKey = LISU.LineItemSetupKey\r\n" +
                    "                        inner join billing.billtype billtype on btlisu.billtypekey = billtype.billtypekey\r\n" +
                    "                        where a.accountkey = @AccountKey and Billtype.BILLINGFAMILY =4 \r\n" +
                    "                    "; }
        }

        public virtual string BillRunEnd
        {
            get
            {
                // Also a stored procedure name, used like BillRunStart.
                return "BILLING.USP_BILLRUN_END";
            }
        }

        public virtual string DeleteSchedulesQuery
        {
            get
            {
                // Finds the schedules to delete through BILLING.SETTLEMENT rows of the run. It
                // must run before DeleteSettlementQuery, because once those settlements are
                // deleted the subquery no longer matches and their schedules remain.
                return "DELETE BILLING.SETTLEMENTSCHEDULE WHERE SETTLEMENTKEY IN \r\n" +
                       "                           (SELECT SETTLEMENTKEY FROM BILLING.SETTLEMENT WHERE BILLRUNKEY =@BillRunKey)";
            }
        }

        public virtual string DeleteSettlementQuery
        {
            get
            {
                // Removes all settlements created by @BillRunKey. Their schedules must already be
                // deleted with DeleteSchedulesQuery.
                return "DELETE BILLING.SETTLEMENT WHERE BILLRUNKEY =@BillRunKey";
            }
        }

        public virtual string UnReferenceSettlementkeyFromBill
        {
            get
            {
                // Points every bill that references @SETTLEMENTKEY back to settlement key 1. The
                // parameter name here is upper-case, unlike most parameters in this class.
                return "UPDATE BILLING.BILL SET SETTLEMENTKEY = 1 WHERE SETTLEMENTKEY =@SETTLEMENTKEY";
            }
        }

        public virtual string GetBudgetedAmountQuery(ref DBParameterCollection parameters)
        {
            // Picks BUDGETEDAMOUNT rows from the history for the plan that were calculated on or
            // before @BillingPeriodToDate, newest first. The positional arguments are interpreted
            // by Provider.GenerateStatement. parameters is passed by ref, so the caller's
            // collection variable may be replaced or changed by the provider.
            return Provider.GenerateStatement(
                (CDBSchema)null,
                "SELECT BUDGETEDAMOUNT",
                " FROM  BILLING.BUDGETEDAMOUNTHISTORY ",
                string.Empty,
                "BUDGETBILLINGPLANKEY = @BudgetBillingPlanKey AND CALCULATIONDTTM <= @BillingPeriodToDate",
                string.Empty,
                "ORDER BY CALCULATIONDTTM DESC",
                string.Empty,
                string.Empty,
                false,
                1,
                1,
                true,
                ref parameters);
        }

        /// <summary>
        /// Formatted strings:
        /// (0) VarianceAmount
        /// (1) VariantActualTotal
        /// (2) VariantBudgetedTotal
        /// (3) BudgetedActualTotal
        /// (4) BudgetedAmount
        /// (5) SettlementAmount
        /// (6) VarianceBalance
        /// (7) Settlement schedule amount total
        /// (8) Reversed flag calculation
        /// (9) Posted flag calculation
        /// (10) Plan status is not closed ('C')
        /// (11) Plan status is not inactive ('I')
        /// (12) Bill posted flag calculation.
        /// (13) The expression for imposing additional criteria from the caller. Fed to final query with format string builder.
        /// </summary>
        public virtual string BudgetBillingBalances
        {
            get
            {
                // Slots 0 to 12 are filled here, and slot 13 receives the literal text "{0}". The
                // returned SQL therefore still holds one placeholder, and the caller must format
                // it with extra criteria (starting with AND) or an empty string. If the text runs
                // unformatted, the database receives "{0}". The inner query groups by settlement
                // key, plan and account, and the outer query sums those groups per account. For
                // example, one group with variance 30 and settlement 10 plus another with variance
                // -5 and no settlement gives a VarianceBalance of 30-10 + (-5-0) = 15. The
                // settlement subquery's null function turns a missing settlement into 0.
                return string.Format(@"
SELECT 	
	AccountKey,
	{0} as VarianceAmount,   
	{1} as VariantActualTotal, 
	{2} as VariantBudgetedTotal,
	{3} as BudgetedActualTotal,
	{4} as BudgetedAmount,
	{5} as SettlementAmount,
	{6} as VarianceBalance
FROM 
	(SELECT  
		B.SettlementKey, BBP.BudgetBillingPlanKey, BBP.AccountKey,
		SUM( CASE WHEN B.ReverseFlag='N' THEN L.ActualAmt - L.LineItemAmt ELSE 0 END ) as VarianceAmount,   
		SUM( CASE WHEN B.ReverseFlag='N' AND L.VARIANTFLAG='Y' THEN L.ActualAmt ELSE 0 END ) as VariantActualTotal, 
		SUM( CASE WHEN B.ReverseFlag='N' AND L.VARIANTFLAG='Y' THEN L.LineItemAmt ELSE 0 END ) as VariantBudgetedTotal,
		SUM( CASE WHEN B.ReverseFlag='N' AND L.BUDGETEDAMOUNTFLAG='Y' THEN L.ActualAmt ELSE 0 END ) as BudgetedActualTotal,
		SUM( CASE WHEN B.ReverseFlag='N' AND L.BUDGETEDAMOUNTFLAG='Y' THEN L.LineItemAmt ELSE 0 END ) as BudgetedAmount,
		(
			SELECT 
				{7}
			FROM   
				Billing.Settlement S 
				INNER JOIN Billing.SettlementSchedule SS ON SS.SettlementKey = S.SettlementKey   
				INNER JOIN Billing.LineItem L2 ON SS.SettlementLineItemKey = L2.LineItemKey 
				INNER JOIN Billing.Bill B2 ON B2.BillKey = L2.BillKey
			WHERE 
				S.SettlementKey = B.SettlementKey 
				AND {8}
				AND {9}
                AND SS.SettlementLineItemKey > 1
		) as SettlementAmount
	FROM     
		Billing.BudgetBillingPlan BBP
		INNER JOIN Billing.Bill B ON B.BudgetBillingPlanKey = BBP.BudgetBillingPlanKey
		INNER JOIN Billing.LineItem L ON L.BillKey = B.BillKey
	WHERE    
		{10} AND {11} AND {12}
        {13} -- Open criteria injection. Default to empty string for no additional criteria.
	GROUP BY B.SettlementKey, BBP.BudgetBillingPlanKey, BBP.AccountKey) Variance
    GROUP BY Accountkey",
Provider.Dialect.RenderNullExpression("SUM(VarianceAmount)", 0),
Provider.Dialect.RenderNullExpression("SUM(VariantActualTotal)", 0),
Provider.Dialect.RenderNullExpression("SUM(VariantBudgetedTotal)", 0),
Provider.Dialect.RenderNullExpression("SUM(BudgetedActualTotal)", 0),
Provider.Dialect.RenderNullExpression("SUM(BudgetedAmount)", 0),
Provider.Dialect.RenderNullExpression("SUM(SettlementAmount)", 0),
Provider.Dialect.RenderNullExpression("SUM(VarianceAmount - SettlementAmount)", 0),
Provider.Dialect.RenderNullExpression("SUM(SS.SettlementAmount )", 0),
Provider.Dialect.RenderUpperExpression("B2.ReverseFlag", "'N'"),
Provider.Dialect.RenderUpperExpression("B2.PostedFlag", "'Y'"),
Provider.Dialect.RenderUpperExpression("BBP.Status", ComparisonOperator.NotEqualTo, "'C'"),
Provider.Dialect.RenderUpperExpression("BBP.Status", ComparisonOperator.NotEqualTo, "'I'"),
Provider.Dialect.RenderUpperExpression("B.PostedFlag", "'Y'"),
"{0}");//note the open ended criteria formatting
            }
        }

        /// <summary>
        /// Formatted strings:
        /// (0) Render null function
        /// (1) ReverseFlagEquals
        /// (2) InterimEquals
        /// (3) Posted Flag Equals
        /// (4) Plan start date moved forward by the whole years elapsed up to the bill period end
        /// </summary>
        public virtual string CumulativeVariance
        {
            get
            {
                // Returns one row per bill of every plan, with no WHERE clause, so any filtering
                // has to be added by the caller. VARIANCE sums variamt over unreversed,
                // non-interim bills of the same plan that are posted or are the row's own bill.
                // SETTLEMENT sums open-schedule amounts of the plan's settlements in the same way.
                // Both windows run from the current plan-year start {4} up to the bill's
                // BillPerToDate.
                return string.Format(@"
SELECT bill.billkey,
       bbp.budgetbillingplankey,
       (SELECT {0}(SUM(bb.variamt),0)
        FROM   billing.bill bb
        WHERE  {1} AND {2} AND ({3} OR bb.BillKey = bill.BillKey)             
               AND bb.BudgetBillingPlanKey = bill.BUDGETBILLINGPLANKEY
               AND bb.BillPerToDate <= bill.BillPerToDate
               AND bb.BillPerToDate >= {4}) AS VARIANCE,
       (SELECT {0}(SUM(ss.SettlementAmount), 0)
        FROM   billing.settlement s
               INNER JOIN billing.settlementschedule ss ON s.settlementkey = ss.settlementkey AND ss.settlementlineitemkey > 1
               INNER JOIN billing.lineitem li ON li.lineitemkey = ss.settlementlineitemkey
               INNER JOIN billing.bill bb ON bb.billkey = li.billkey
        WHERE  ({3} OR bb.BillKey = bill.BillKey)
               AND s.BudgetBillingPlanKey = bbp.BUDGETBILLINGPLANKEY
               AND s.SettlementDate <= bill.BillPerToDate
               AND s.SettlementDate >= {4})        AS SETTLEMENT
FROM   billing.budgetbillingplan bbp
       INNER JOIN billing.bill bill ON bill.budgetbillingplankey = bbp.budgetbillingplankey
"
, Provider.Dialect.RenderNullFunction(), 
 Provider.Dialect.RenderUpperExpression("bb.ReverseFlag", "'N'"),
 Provider.Dialect.RenderUpperExpression("bb.INTERIMFLAG", "'N'"),
 Provider.Dialect.RenderUpperExpression("bb.POSTEDFLAG", "'Y'"),
 Provider.Dialect.RenderDateAddFunction(
                     "bbp.PLANSTARTDATE", 
                     string.Format("{0} - {1} - CASE WHEN {2} - {3} < 0 OR ( {2} - {3} = 0 AND {4} - {5} < 0 ) THEN 1 ELSE 0 END",
                     Provider.Dialect.RenderDatePartFunction("bill.BillPerToDate", Welririx.Core.Data.Provider.Dialect.DateType.Year),
                     Provider.Dialect.RenderDatePartFunction("bbp.PLANSTARTDATE", Welririx.Core.Data.Provider.Dialect.DateType.Year),
                     Provider.Dialect.RenderDatePartFunction("bill.BillPerToDate", Welririx.Core.Data.Provider.Dialect.DateType.Month),
                     Provider.Dialect.RenderDatePartFunction("bbp.PLANSTARTDATE", Welririx.Core.Data.Provider.Dialect.DateType.Month),
                     Provider.Dialect.RenderDatePartFunction("bill.BillPerToDate", Welririx.Core.Data.Provider.Dialect.DateType.Day),
                     Provider.Dialect.RenderDatePartFunction("bbp.PLANSTARTDATE", Welririx.Core.Data.Provider.Dialect.DateType.Day)), Welririx.Core.Data.Provider.Dialect.DateType.Year));
            }
        }

        public virtual string BudgetBillingPlansForAccounts(int billTypeKey, string accountKeys)
        {
            // Lists plans of the given bill type for the listed accounts, with their setup
            // options, excluding status 'C' or 'I' in any case. accountKeys is inserted as is into
            // IN ({3}), so it must be a non-empty, comma-separated list; an empty string gives "IN
            // ()", which is not valid SQL. billTypeKey is inlined as a number rather than bound.
            return string.Format(
                    @"SELECT 
                                    BBP.AccountKey,
                                    BBP.BillTypeKey,
                                    BBP.BudgetBillingPlanKey,
                                    BBP.BudgetBillingPlanSetup,
                                    BBP.NextSettlementDate,
                                    BBP.PlanStartDate,
                                    BBP.PlanEndDate,
                                    BBP.Status,
                                    BBPS.RECALCULATEDANNUALLYFLAG,
                                    BBPS.SettledOnLastBillFlag,
                                    BBPS.VarianceDistributionPeriod
                         FROM       Billing.BudgetBillingPlan BBP INNER JOIN Billing.BudgetBillingPlanSetup BBPS ON BBP.BudgetBillingPlanSetup = BBPS.Code
                         WHERE      ({0} AND {1}) AND BBP.BillTypeKey={2} AND BBP.AccountKey IN ({3})",
Provider.Dialect.RenderUpperExpression("BBP.Status", ComparisonOperator.NotEqualTo, "'C'"),
Provider.Dialect.RenderUpperExpression("BBP.Status", ComparisonOperator.NotEqualTo, "'I'"),
billTypeKey,
accountKeys);
        }

        public virtual string ActiveSettlementSchedulesForAccounts(string budgetBillingPlanKeys)
        {
            // Counts still-open schedules (SETTLEMENTLINEITEMKEY = 1) of the listed active plans
            // that are due after @BillingPeriodTo or whose settlement is forced to a later date.
            // The subquery does not reference the outer row, so it counts across all listed plans
            // together and repeats that total on every returned row as
            // FUTURESETTLEMENTSCHEDULECOUNT.
            var futureSettlementCountStatement = string.Format(
                        @"(SELECT COUNT(SCH.SETTLEMENTSCHEDULEKEY) 
                                                                        FROM	BILLING.BUDGETBILLINGPLAN BUDGETBILLINGPLAN
						                                                        INNER JOIN
					                                                            BILLING.SETTLEMENT SETTLEMENT
								                                                    ON SETTLEMENT.BUDGETBILLINGPLANKEY = BUDGETBILLINGPLAN.BUDGETBILLINGPLANKEY
						                                                        INNER JOIN 
					                                                            BILLING.SETTLEMENTSCHEDULE SCH
								                                                    ON SCH.SETTLEMENTKEY = SETTLEMENT.SETTLEMENTKEY
		                                                                WHERE SETTLEMENT.BUDGETBILLINGPLANKEY in ({0})
						                                                            AND 
					                                                                ({1} AND {2})
						                                                            AND
					                                                                ((SCH.SETTLEMENTSCHEDULEDDATE > @BillingPeriodTo AND SETTLEMENT.FORCESETTLEBYDATE IS NULL) OR (SETTLEMENT.FORCESETTLEBYDATE IS NOT NULL AND SETTLEMENT.FORCESETTLEBYDATE > @BillingPeriodTo)) AND
                                                                                    SCH.SETTLEMENTLINEITEMKEY = 1)	AS {3}",
                        budgetBillingPlanKeys,
                        Provider.Dialect.RenderUpperExpression("BUDGETBILLINGPLAN.STATUS", ComparisonOperator.NotEqualTo, "'C'"),
                        Provider.Dialect.RenderUpperExpression("BUDGETBILLINGPLAN.STATUS", ComparisonOperator.NotEqualTo, "'I'"),
                        "FUTURESETTLEMENTSCHEDULECOUNT");

            // Returns the open schedules of the listed active plans that are due by
            // @BillingPeriodTo or have a forced settle date, along with their setup ordering and
            // print text. The joins are LEFT OUTER, but the WHERE tests SETMNT and SETSCH columns,
            // so plans without settlements or schedules drop out. The BTLIS and LIS columns stay
            // NULL when no setup exists for the plan's bill type.
            return string.Format(
                        @"    SELECT 
				                            BBP.BUDGETBILLINGPLANKEY,
				                            SETSCH.SETTLEMENTKEY,                                    
                                            SETSCH.SETTLEMENTLINEITEMKEY,
				                            SETSCH.SETTLEMENTSCHEDULEKEY,				
				                            SETSCH.SETTLEMENTSCHEDULEDDATE,				
				                            SETSCH.SETTLEMENTAMOUNT,                                    			
				                            SETSCH.SETTLEMENTLINEITEMSETUPKEY,
				                            BTLIS.PRINCIPALPAYORDER,
				                            BTLIS.PENALTYPAYORDER,
				                            BTLIS.PRINTORDER,				
				                            BTLIS.CALCULATIONORDER,
				                            LIS.PRINTTEXT,
                                            {0}
                                    FROM	BILLING.BUDGETBILLINGPLAN BBP LEFT OUTER JOIN 
				                            BILLING.SETTLEMENT SETMNT ON BBP.BUDGETBILLINGPLANKEY = SETMNT.BUDGETBILLINGPLANKEY LEFT OUTER JOIN
				                            BILLING.SETTLEMENTSCHEDULE SETSCH ON 	SETSCH.SETTLEMENTKEY = SETMNT.SETTLEMENTKEY	LEFT OUTER JOIN
				                            BILLING.BILLTYPELINEITEMSETUP BTLIS ON BTLIS.BILLTYPEKEY = BBP.BILLTYPEKEY AND SETSCH.SETTLEMENTLINEITEMSETUPKEY = BTLIS.LINEITEMSETUPKEY LEFT OUTER JOIN
				                            BILLING.LINEITEMSETUP LIS ON LIS.LINEITEMSETUPKEY = SETSCH.SETTLEMENTLINEITEMSETUPKEY    				
                                    WHERE	SETMNT.BUDGETBILLINGPLANKEY IN ({1}) AND
                                            ({2} AND {3}) AND
				                            ((SETSCH.SETTLEMENTSCHEDULEDDATE <= @BillingPeriodTo) OR (SETMNT.FORCESETTLEBYDATE IS NOT NULL)) AND
                                            SETSCH.SETTLEMENTLINEITEMKEY = 1",
                        futureSettlementCountStatement,
                        budgetBillingPlanKeys,
                        Provider.Dialect.RenderUpperExpression("BBP.Status", ComparisonOperator.NotEqualTo, "'C'"),
                        Provider.Dialect.RenderUpperExpression("BBP.Status", ComparisonOperator.NotEqualTo, "'I'"));
        }

        public virtual string SettlementActivitiesQuery(string accountKeys)
        {
            // The public virtual entry point delegates to the private builder, so a subclass can
            // replace the whole query while the default stays reachable only here.
            return this.BuildSettlementActivitiesQuery(accountKeys);
        }

        private string BuildSettlementActivitiesQuery(string accountKeys)
        {
            // sbCommon holds only the two previous-bill columns and is appended to sb once.
            StringBuilder sbCommon = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            // Finds the highest bill key among the listed accounts for @BillTypeKey outside the
            // current @BillRunKey, counting only unreversed, non-interim bills. It does not
            // reference ACC, so every row gets the same value across all listed accounts rather
            // than a per-account one. The same text is embedded twice: once as a column and once
            // inside PreviousBillToDate.
            string previousBillKeyQry = string.Format("(SELECT MAX(BILLKEY) FROM BILLING.BILL WHERE ACCOUNTKEY IN ({0}) AND BILLTYPEKEY=@BillTypeKey AND BILLRUNKEY<>@BillRunKey AND {1} AND {2})",
                                                        accountKeys,
                                                        Provider.Dialect.RenderUpperExpression("REVERSEFLAG", "'N'"),
                                                        Provider.Dialect.RenderUpperExpression("INTERIMFLAG", "'N'"));

            // This subquery is tied to the row through ACC.ACCOUNTKEY. It yields the latest
            // service stop time between @FromDate and @ToDate, or NULL when no service stopped in
            // that range.
            string latestServiceDateQry = "(SELECT MAX(StopDTTM) FROM BILLING.ACCOUNTSERVICE Service WHERE Service.AccountKey=ACC.ACCOUNTKEY and STOPDTTM >= @FromDate and STOPDTTM <= @ToDate)";
 
            // The column list ends with a comma because the previous-bill columns from sbCommon
            // follow directly after it.
            sb.Append(
                    @"SELECT 
                                            ACC.ACCOUNTKEY AS AccountKey,
                                            ACC.ACCOUNTSTATUS AS AccountStatus,
                                            0 AS AccountServiceKey,
                                            BBP.BILLTYPEKEY AS BillTypeKey,
                                            BTLIS.PENALTYPAYORDER,
				                            BTLIS.PRINCIPALPAYORDER,
				                            BTLIS.PRINTORDER,
				                            BTLIS.CALCULATIONORDER,
				                            LIS.PRINTTEXT,
                                            LIS.TYPEINDICATOR,
                                            LIS.ONEOFFOPTIONINDICATOR,                                            
				                            BBP.BUDGETBILLINGPLANKEY,
                                            SETSCH.SETTLEMENTLINEITEMKEY,				                            
                                            SETSCH.SETTLEMENTSCHEDULEKEY,
				                            SETSCH.SETTLEMENTLINEITEMSETUPKEY,				
				                            SETSCH.SETTLEMENTAMOUNT,
                                ");

            sbCommon.AppendFormat(@"{0} AS PreviousBillKey,", previousBillKeyQry);
            sbCommon.AppendFormat(@"(SELECT BILLPERTODATE FROM BILLING.BILL WHERE BILLKEY = {0}) AS PreviousBillToDate", previousBillKeyQry);

            sb.Append(sbCommon.ToString());
            // The leading comma is needed because sbCommon's text ends without one.
            sb.AppendFormat(@",{0} AS LatestServiceDate", latestServiceDateQry);

            // The inner joins drop accounts that have no plan of @BillTypeKey, no settlement, no
            // schedule or no line item setup. accountKeys must be a non-empty, comma-separated
            // list, as in the other IN lists.
            sb.AppendFormat(
                    @" FROM BILLING.ACCOUNT ACC 
				                    INNER JOIN
				                    BILLING.BUDGETBILLINGPLAN BBP 
						                    ON ACC.ACCOUNTKEY = BBP.ACCOUNTKEY
                                            AND BBP.BILLTYPEKEY = @BillTypeKey AND BBP.ACCOUNTKEY IN ({0})
				                    INNER JOIN
				                    BILLING.SETTLEMENT SETMNT 
						                    ON BBP.BUDGETBILLINGPLANKEY = SETMNT.BUDGETBILLINGPLANKEY
				                    INNER JOIN
				                    BILLING.SETTLEMENTSCHEDULE SETSCH
						                    ON SETMNT.SETTLEMENTKEY = SETSCH.SETTLEMENTKEY
				                    INNER JOIN
				                    BILLING.LINEITEMSETUP LIS
						                    ON SETSCH.SETTLEMENTLINEITEMSETUPKEY = LIS.LINEITEMSETUPKEY
				                    INNER JOIN BILLING.BILLTYPELINEITEMSETUP BTLIS
						                    ON SETSCH.SETTLEMENTLINEITEMSETUPKEY = BTLIS.LINEITEMSETUPKEY", accountKeys);

            // Matching BBP.BILLTYPEKEY to BTLIS.BILLTYPEKEY keeps only the setup row for the
            // plan's bill type, so a setup shared by several bill types does not duplicate rows.
            // Only open schedules (line item key 1) that are due, or whose settlement is forced,
            // are kept, and schedule key 1 is excluded. The finished statement expects
            // @BillTypeKey, @BillRunKey, @FromDate, @ToDate and @BillingPeriodTo to be bound.
            sb.AppendFormat(
                        @" WHERE ({0} AND {1}) AND
                                         BBP.BILLTYPEKEY = BTLIS.BILLTYPEKEY AND
				                    ((SETSCH.SETTLEMENTSCHEDULEDDATE <= @BillingPeriodTo) OR 
				                     (SETMNT.FORCESETTLEBYDATE IS NOT NULL)
				                    ) AND
                                    SETSCH.SETTLEMENTLINEITEMKEY = 1 AND
                                    SETSCH.SETTLEMENTSCHEDULEKEY <> 1",
                                    Provider.Dialect.RenderUpperExpression("BBP.Status", ComparisonOperator.NotEqualTo, "'C'"),
                                    Provider.Dialect.RenderUpperExpression("BBP.Status", ComparisonOperator.NotEqualTo, "'I'"));

            // The string is complete here, with no placeholders left for the caller to format.
            return sb.ToString();
        }
    }
}
