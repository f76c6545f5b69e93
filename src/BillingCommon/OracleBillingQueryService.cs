/*
 * Supplies the Oracle SQL text for billing operations by overriding string properties of
 * BillingQueryService. Callers read each property, fill in any {n} placeholders and bind the named
 * parameters before running it. The MERGE statements recompute bill amounts, overpayments,
 * cumulative variance and settlement schedule links for a bill run. The EXISTS checks select from
 * DUAL and return one row or none. No state is kept; one property reads the base class's
 * CumulativeVariance text and another uses base.Provider.Dialect to build its SQL.
 */
using System.Linq;
using Welririx.Core.Data;
using Welririx.Core.Configuration;
namespace Welririx.Billing.BillingCommon
{
    [QueryServiceProvider(PlatformVendor.Oracle)]
    public class OracleBillingQueryService : BillingQueryService
    {
        /// <summary>
        /// Returns two MERGE statements that must run in array order. The first sets every amount
        /// column; the second adds to ADJAMT and BILLAMT. Run the other way, the first statement's
        /// SET would wipe out the additions.
        /// </summary>
        public override string[] UpdateBillAmountQuery
        {
            get
            {
                // First statement: for example, designator 10 for 50 on a bill due on or after
                // :TranDate, designator 4 for 20 on a bill due earlier, and designator 8 for 5
                // give CURRAMT 50, DLNQAMT 20, PENAMT 5, ADJAMT 0 and BILLAMT 75. Only unpaid,
                // non-pending, non-reversed rows count. Second statement: an adjustment
                // transaction of -10 on a paid line item, from an adjustment with a negative
                // amount, takes ADJAMT to -10 and BILLAMT to 65.
                return new string[] { @"
MERGE INTO BILLING.BILL BILL
USING (

			SELECT SUM(CASE
                    WHEN AcctTran.TransactionDesignator IN ( 10, 11, 4 )
                         AND BillInner.DueDate >= :TranDate THEN NVL(TranAmt, 0.0)
                    ELSE 0.0
                  END)               CURRAMT,
              SUM(CASE
                    WHEN AcctTran.TransactionDesignator IN ( 10, 11, 4 )
                         AND BillInner.DueDate < :TranDate THEN NVL(TranAmt, 0.0)
                    ELSE 0.0
                  END)               DLNQAMT,
              SUM(CASE
                    WHEN AcctTran.TransactionDesignator IN ( 8, 9 ) THEN NVL(TranAmt, 0.0)
                    ELSE 0.0
                  END)               PENAMT,
              SUM(CASE
                    WHEN AcctTran.TransactionDesignator = 1 THEN NVL(TranAmt, 0.0)
                    ELSE 0.0
                  END)               ADJAMT,
              NVL(SUM(TranAmt), 0.0) BILLAMT,
              AcctTran.AccountKey    ACCOUNTKEY,
              BillInner.AccountKey   INACCOUNTKEY
       FROM   Billing.Bill BillInner
              INNER JOIN Billing.LineItem LineItem
                ON ( BillInner.BillKey = LineItem.BillKey )
              INNER JOIN Billing.AcctTran AcctTran
                ON ( AcctTran.LineItemKey = LineItem.LineItemKey )
       WHERE  UPPER(LineItem.PendType) = 'N'
              AND UPPER(BillInner.ReverseFlag) = 'N'
              AND BillInner.BillTypeKey = :BillTypeKey
              AND AcctTran.TranDate <= :TranDate
			  AND UPPER(LineItem.PaidStat) = 'N'
			  AND UPPER(BillInner.PaidStat) = 'N'
       GROUP  BY AcctTran.AccountKey,
                 BillInner.AccountKey) BILLOUTER
ON ( BILLOUTER.AccountKey = BILL.AccountKey
     AND BILLOUTER.INACCOUNTKEY = BILL.AccountKey
     AND BILL.BILLRUNKEY = :BillRunKey
     AND BILL.BATCHIDENTIFIER = :BatchIdentifier
	 AND BILL.BILLTYPEKEY = :BillTypeKey )
WHEN MATCHED THEN
  UPDATE SET BILL.CURRAMT = BILLOUTER.CURRAMT,
             BILL.DLNQAMT = BILLOUTER.DLNQAMT,
             BILL.PENAMT = BILLOUTER.PENAMT,
             BILL.ADJAMT = BILLOUTER.ADJAMT,
             BILL.BILLAMT = BILLOUTER.BILLAMT 
", @"
MERGE INTO BILLING.BILL BILL
USING (

			SELECT 0 CURRAMT,
				   0 DLNQAMT,
				   0 PENAMT,
				   SUM(
					CASE
					  WHEN AcctTran.TransactionDesignator = 1
					  THEN NVL(TranAmt, 0.0)
					  ELSE 0.0
					END) ADJAMT,
				   0 BILLAMT,
              Adjustment.AccountKey    ACCOUNTKEY,
              BillInner.AccountKey   INACCOUNTKEY
		    FROM BILLING.ADJUSTMENT Adjustment
		    INNER JOIN billing.AcctTran ON AcctTran.adjustmentkey=Adjustment.adjustmentkey
		    INNER JOIN Billing.LineItem LineItem ON ( AcctTran.LineItemKey = LineItem.LineItemKey )
			INNER JOIN Billing.Bill BillInner ON ( LineItem.BillKey                = BillInner.BillKey )
		    WHERE UPPER(Adjustment.FullyPaidStat)='N'
              AND AcctTran.TranDate <= :TranDate
			  AND AcctTran.TransactionDesignator = 1
			  AND UPPER(LineItem.PaidStat) = 'Y'
			  AND UPPER(LineItem.PendType) = 'N'
			  AND UPPER(BillInner.ReverseFlag) = 'N'			  
			  AND BillInner.BillTypeKey = :BillTypeKey
			  AND Adjustment.Amount < 0
       GROUP  BY Adjustment.AccountKey,
                 BillInner.AccountKey) BILLOUTER
ON ( BILLOUTER.AccountKey = BILL.AccountKey
     AND BILLOUTER.INACCOUNTKEY = BILL.AccountKey
     AND BILL.BILLRUNKEY = :BillRunKey
     AND BILL.BATCHIDENTIFIER = :BatchIdentifier
	 AND BILL.BILLTYPEKEY = :BillTypeKey )
WHEN MATCHED THEN
  UPDATE SET BILL.ADJAMT = BILL.ADJAMT + BILLOUTER.ADJAMT,
			 BILL.BILLAMT = BILL.BILLAMT + BILLOUTER.ADJAMT"};
            }
        }

        public override string BudgetedTotalForPastNBillsQuery
        {
            get
            {
                // ROWNUM is given out as rows leave the ordered inner query, so wrapping it lets
                // c_rownum follow newest-first order. With N = 3, only the three latest qualifying
                // bills join to LINEITEM. If nothing matches, SUM yields NULL, not zero.
                return @"          
                 SELECT SUM(LI.LINEITEMAMT) TotalBudgeted
                   FROM BILLING.LINEITEM LI
                  INNER JOIN (select *
                                from (SELECT innerQry.*, ROWNUM c_rownum
                                        FROM (select billkey
                                                from billing.bill
                                               where ACCOUNTKEY=@AccountKey
                                                 and BILLTYPEKEY=@BillTypeKey
                                                 and    REVERSEFLAG = 'N'
                                                 and UPPER(POSTEDFLAG) = 'Y' AND UPPER(INTERIMFLAG)='N'
                                                 and BILLDATE < @CurrentDate
                                               order by billdate desc) innerQry) oQry
                               where oQry.c_rownum <= {0}) PastNBills
                     ON LI.BILLKEY = PastNBills.BILLKEY 
                     where UPPER(BUDGETEDAMOUNTFLAG) = 'Y'
                    ";
            }
        }

        /// <summary>
        /// Builds its MERGE around the base CumulativeVariance query. That text must accept a
        /// trailing where clause that uses the alias bill. It must also expose billkey, variance
        /// and SETTLEMENT columns.
        /// </summary>
        public override string UpdateCumulativeVarianceForBillRun
        {
            get
            {
                // Only bills in @billrunkey with budgetbillingplankey above 1 are updated. A
                // variance of 120 with a settlement of 30 stores 90 in cumvariamt.
                return @"
merge into billing.bill b 
using( " + CumulativeVariance + @" where bill.budgetbillingplankey>1 and bill.billrunkey=@billrunkey) T
on (b.billkey=T.billkey)
when matched then update set b.cumvariamt=T.variance -T.SETTLEMENT";
            }
        }
        /// <summary>
        /// Format template: {0} is the account key and {1} the number of bills to return. {2} and
        /// {3} are extra filter fragments placed before the ORDER BY, so they must be empty or
        /// begin with AND. Because rownum is applied outside the ordered subquery, the newest bills
        /// are kept.
        /// </summary>
        public override string GetLastNBillsKey
        {
            get { return @"Select BILLKEY     From (
                         select BILLKEY from Billing.Bill where ACCOUNTKEY ={0} AND UPPER(REVERSEFLAG) ='N'  and UPPER(POSTEDFLAG)='Y' {2} {3}  order by BILLDATE desc) 
                         where rownum <= {1}"; }
        }

        /// <summary>
        /// Sums principal over the account's N most recent posted, non-interim, non-reversed bills
        /// of the type, with {0} filled with N. Only line items whose setup has
        /// INCLUDEINBUDGETEDAMOUNTFLAG 'Y' are counted.
        /// </summary>
        public override string PrincipalTotalForPastNBillsQuery
        {
            get
            {
                // Each line item adds its ACTUALAMT when positive, else its LINEITEMAMT. An item
                // with ACTUALAMT 0 and LINEITEMAMT 40 adds 40, while one with ACTUALAMT 35 adds
                // 35.
                return @"          
                 SELECT SUM(CASE
                              WHEN LI.ACTUALAMT > 0 THEN
                               LI.ACTUALAMT
                              ELSE
                               LI.LINEITEMAMT
                            END) TotalPrincipal
                   FROM BILLING.LINEITEM LI
                  INNER JOIN (select *
                                from (SELECT innerQry.*, ROWNUM c_rownum
                                        FROM (select billkey
                                                from billing.bill
                                               where ACCOUNTKEY=@AccountKey
                                                 and BILLTYPEKEY=@BillTypeKey
                                                 and    REVERSEFLAG = 'N'
                                                 and POSTEDFLAG = 'Y' AND INTERIMFLAG='N'
                                               order by billdate desc) innerQry) oQry
                               where oQry.c_rownum <= {0}) PastNBills
                     ON LI.BILLKEY = PastNBills.BILLKEY
                     INNER JOIN BILLING.LINEITEMSETUP LIS ON LIS.LINEITEMSETUPKEY = LI.LINEITEMSETUPKEY 
                     AND LIS.INCLUDEINBUDGETEDAMOUNTFLAG = 'Y'
                    ";
            }
        }
        
         public override string UpdateOverAmtQuery
        {
            get
            {
                // Adding 0 to TranDate, as also returned by GetIndexOverrideHint, keeps Oracle
                // from using an index on that column for this filter.
                return @"
MERGE INTO BILLING.BILL
USING (
        SELECT BillInner.Billkey, NVL(SUM(TranAmt), 0.0) AS OVERAMT
                  FROM Billing.Bill BillInner
                  INNER JOIN Billing.AcctTran AcctTran
                           ON BillInner.AccountKey = AcctTran.AccountKey
                         INNER JOIN Billing.Payment Payment
                           ON AcctTran.PayKey = Payment.PayKey
                             AND BillInner.AccountKey = Payment.AccountKey
                       
                  WHERE  AcctTran.TranDate+0 <= @TranDate
                         AND AcctTran.TransactionDesignator = 6
                         AND UPPER(Payment.Status) = 'OVER'
                         AND BillInner.BILLRUNKEY = @BillRunKey
                         AND BillInner.BATCHIDENTIFIER = @BatchIdentifier
GROUP BY BillInner.Billkey) INNERACCOUNT
ON ( INNERACCOUNT.BILLKEY = BILL.BILLKEY
     AND BILL.BILLRUNKEY = @BillRunKey
     AND BILL.BATCHIDENTIFIER = @BatchIdentifier)                         
WHEN MATCHED THEN
  UPDATE SET BILL.OVERAMT = INNERACCOUNT.OVERAMT 
";
            }
        }

        public override string IsReadingForDifferentLocation
        {
            get
            {
                return @"
SELECT 1 
FROM DUAL
WHERE EXISTS
(SELECT 1 FROM ASSETMANAGEMENT.ASSLOC 
WHERE COMPKEY=@COMPKEY AND INSTDT > @REMDT AND INSTDT<= @READDTTM AND ADDRKEY<>@ADDRKEY)";
            }
        }

        public override string HasEarlierBills
        {
            get
            {
                return @"
SELECT 1 
FROM DUAL
WHERE EXISTS
    (SELECT 1 
     FROM Billing.Bill A 
     INNER JOIN Billing.Bill B ON A.PreviousBillKey = B.BillKey
	 WHERE B.BillRunKey = @BillRunKey)";
            }
        }

        /// <summary>
        /// Returns a row when the run holds any bill whose posted flag is 'N' in any letter case.
        /// The bill with key 1 is excluded.
        /// </summary>
        public override string HasUnpostedBills
        {
            get
            {
                return @"
SELECT 1 
FROM DUAL
WHERE EXISTS
    (SELECT 1 
     FROM Billing.Bill
       WHERE BillRunKey = @BillRunKey
       AND UPPER(PostedFlag) = 'N'
       AND BillKey != 1)";
            }
        }

        /// <summary>
        /// Returns a row when any bill in the run, other than key 1, has a DELINQUENTDATE earlier
        /// than the database server's SYSDATE.
        /// </summary>
        public override string HasDelinquentBills
        {
            get
            {
                return @"
SELECT 1 
FROM DUAL
WHERE EXISTS
    (SELECT 1 
     FROM Billing.Bill
       WHERE BillRunKey = @BillRunKey
       AND DELINQUENTDATE < SYSDATE
       AND BillKey != 1)";
            }
        }

        /// <summary>
        /// Returns a row when any bill in the run, other than key 1, carries a reverse flag of 'Y'
        /// in any letter case.
        /// </summary>
        public override string HasReversedBills
        {
            get
            {
                return @"
SELECT 1 
FROM DUAL
WHERE EXISTS
    (SELECT 1 
     FROM Billing.Bill
       WHERE BillRunKey = @BillRunKey
       AND UPPER(REVERSEFLAG)='Y'
       AND BillKey != 1)
";
            }
        }

        /// <summary>
        /// Returns a row when a transaction with a pay key above 1 is posted against a line item of
        /// any bill in the run.
        /// </summary>
        public override string HasPaymentApplied
        {
            get
            {
                return @"
SELECT 1 
FROM DUAL
WHERE EXISTS
    (SELECT 1 
     FROM billing.accttran accttran 
     INNER JOIN billing.lineitem lineitem on accttran.lineitemkey=lineitem.lineitemkey 
     INNER JOIN billing.bill bill on lineitem.billkey=bill.billkey
       WHERE bill.billrunkey = @BillRunKey
       AND accttran.paykey > 1)";
            }
        }

        /// <summary>
        /// Oracle text that callers can put after a column in a predicate, as UpdateOverAmtQuery
        /// does inline, to stop index use on that column.
        /// </summary>
        public override string GetIndexOverrideHint
        {
            get
            {
                return " +0 ";
            }
        }

        public override string IsLatestPenaltyRun
        {
            get
            {
                // A p2 row counts as a reversal only when its reversekey points at p1 and is above
                // 1. A later penalty of the same type that is not reversed also yields a row.
                return string.Format(
@"
SELECT 1
  FROM DUAL
 WHERE EXISTS (
          SELECT 1
            FROM billing.penalty p1
           WHERE {0}
             AND NOT EXISTS (
                     SELECT 1
                       FROM billing.penalty p2
                      WHERE p2.reversekey = p1.penaltykey
                            AND p2.reversekey > 1)
             AND NOT p1.penaltykey = 1
             AND p1.penaltykey >= @PenaltyKey)
", base.Provider.Dialect.RenderUpperExpression("p1.runtype", "@RunType"));
            }
        }

        public override string InsertSettlementTransactions
        {
            get
            {
                // TRANNO comes from the sequence, so each inserted row gets a new number.
                // REFTRANNO and ADJUSTMENTKEY are fixed at 1, and the amount is the full
                // LineItemAmt.
                return @"INSERT INTO BILLING.ACCTTRAN
		                    (
				                    TRANNO,
				                    LINEITEMKEY,
				                    REFTRANNO,
				                    TRANAMT,
				                    TRANSACTIONTYPE,
				                    TRANSACTIONDESIGNATOR,
				                    ACCOUNTKEY,
				                    ADJUSTMENTKEY,
				                    TRANBY,
				                    TRANDATE,
				                    ADDBY
		                    )
                            SELECT 
				                    Billing.ZEQ_Accttran.NEXTVAL,
				                    LineItem.LineItemKey,
				                    1,
				                    LineItem.LineItemAmt,
				                    @TypeCharge,
				                    @TypePrincipal,
				                    Bill.AccountKey,
				                    1,
				                    @EmployeeId,
				                    @TransactionDateTime,
				                    @UserName
                            FROM	BILLING.BILL Bill 
				                    INNER JOIN BILLING.LineItem LineItem
                                        ON Bill.BillKey = LineItem.BillKey
				                    INNER JOIN BILLING.BILLTYPELINEITEMSETUP BillTypeLineItemSetup
                                        ON BillTypeLineItemSetup.LINEITEMSETUPKEY = LineItem.LineItemSetupKey
                                        AND BillTypeLineItemSetup.BILLTYPEKEY = Bill.BillTypeKey
				                    INNER JOIN Billing.LineItemSetup LineItemSetup
                                        ON LineItemSetup.LineItemSetupKey = LineItem.LineItemSetupKey
                                        AND LineItemSetup.OneOffOptionIndicator = @OneOffOption
                            WHERE	Bill.BillRunKey = @BillRunKey
				                    AND UPPER(Bill.POSTEDFLAG) = @Posted
				                    AND Bill.BatchIdentifier = @BatchIdentifier";
            }
        }

        public override string UpdateSettlementSchedulesLineItemKey
        {
            get
            {
                // A schedule qualifies when its scheduled date, or its settlement's non-null
                // force-settle-by date, is on or before @BillingPeriodToDate. The line item must
                // also be added no earlier than the schedule. Oracle's MERGE fails if one schedule
                // row matches more than one source line item.
                return @"MERGE INTO BILLING.SETTLEMENTSCHEDULE SETSCHRES
                            USING
                              (
                                SELECT  SETSCH.SETTLEMENTSCHEDULEKEY,
                                        LI.LINEITEMKEY,
                                        LI.LINEITEMSETUPKEY                                      
                                FROM BILLING.LINEITEM LI
                                    INNER JOIN BILLING.SETTLEMENTSCHEDULE SETSCH
                                          ON LI.LINEITEMSETUPKEY = SETSCH.SETTLEMENTLINEITEMSETUPKEY						
                                    INNER JOIN BILLING.BILL BILL
                                          ON LI.BILLKEY = BILL.BILLKEY
                                    INNER JOIN BILLING.BUDGETBILLINGPLAN BBP                                          
                                          ON BILL.BILLTYPEKEY         = BBP.BILLTYPEKEY
                                          AND BILL.ACCOUNTKEY          = BBP.ACCOUNTKEY
                                    INNER JOIN BILLING.SETTLEMENT SETL
                                          ON BBP.BUDGETBILLINGPLANKEY         = SETL.BUDGETBILLINGPLANKEY
                                          AND SETL.SETTLEMENTKEY              = SETSCH.SETTLEMENTKEY                        
                                 WHERE BILL.BILLRUNKEY = @BillRunKey 
                                          AND SETSCH.SETTLEMENTLINEITEMKEY  = 1
                                          AND SETSCH.ADDDTTM <= LI.ADDDTTM
                                          AND ((SETSCH.SETTLEMENTSCHEDULEDDATE <=@BillingPeriodToDate)
                                                OR (SETL.FORCESETTLEBYDATE IS NOT NULL AND SETL.FORCESETTLEBYDATE <= @BillingPeriodToDate))
                              ) INNERQUERY
                                ON 
                                  (                                  
                                    SETSCHRES.SETTLEMENTSCHEDULEKEY = INNERQUERY.SETTLEMENTSCHEDULEKEY 
                                    AND SETSCHRES.SETTLEMENTLINEITEMSETUPKEY = INNERQUERY.LINEITEMSETUPKEY
                                  )
                                WHEN MATCHED THEN
                                  UPDATE SET SETSCHRES.SETTLEMENTLINEITEMKEY = INNERQUERY.LINEITEMKEY";
            }
        }

    }

}
