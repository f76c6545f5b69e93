/*
 * Supplies the SQL Server text for billing queries by overriding BillingQueryService properties;
 * the attribute ties the class to the SqlServer platform vendor. Names such as @BillRunKey are
 * parameters the caller binds. Positional markers such as {0} are not valid SQL, so they must be
 * replaced by string formatting before execution. The EXISTS checks return one row holding 1 when
 * the condition holds and no rows when it does not.
 */
using Welririx.Core.Data;

namespace Welririx.Billing.BillingCommon
{
    [QueryServiceProvider(PlatformVendor.SqlServer)]
    public class SqlServerBillingQueryService : BillingQueryService
    {
        
        public override string[] UpdateBillAmountQuery
        {
            get
            {
                return new[] {@"
UPDATE BILLING.BILL
SET    CURRAMT = q.CURRAMT,
       DLNQAMT = q.DLNQAMT,
       PENAMT = q.PENAMT,
       ADJAMT = q.ADJAMT,
       BILLAMT = q.BILLAMT
FROM   BILLING.BILL
       INNER JOIN (SELECT BILLINNER.ACCOUNTKEY,
                          SUM(CASE
                                WHEN AcctTran.TransactionDesignator IN ( 10, 11, 4 )
                                     AND BillInner.DueDate >= @TranDate THEN ISNULL(TranAmt, 0.0)
                                ELSE 0.0
                              END)                  CURRAMT,
                          SUM(CASE
                                WHEN AcctTran.TransactionDesignator IN ( 10, 11, 4 )
                                     AND BillInner.DueDate < @TranDate THEN ISNULL(TranAmt, 0.0)
                                ELSE 0.0
                              END)                  DLNQAMT,
                          SUM(CASE
                                WHEN AcctTran.TransactionDesignator IN ( 8, 9 ) THEN ISNULL(TranAmt, 0.0)
                                ELSE 0.0
                              END)                  PENAMT,
                          SUM(CASE
                                WHEN AcctTran.TransactionDesignator = 1 THEN ISNULL(TranAmt, 0.0)
                                ELSE 0.0
                              END)                  ADJAMT,
                          ISNULL(SUM(TranAmt), 0.0) BILLAMT
                   FROM   Billing.Bill BillInner
                          INNER JOIN Billing.LineItem LineItem
                            ON ( BillInner.BillKey = LineItem.BillKey )
                          INNER JOIN Billing.AcctTran AcctTran
                            ON ( AcctTran.LineItemKey = LineItem.LineItemKey
                                 AND BillInner.AccountKey = AcctTran.AccountKey )
                   WHERE  UPPER(LineItem.PendType) = 'N'
                          AND UPPER(BillInner.ReverseFlag) = 'N'
                          AND AcctTran.AccountKey = BillInner.AccountKey
                          AND BillInner.BillTypeKey = @BillTypeKey
                          AND AcctTran.TranDate <= @TranDate
                   GROUP  BY BILLINNER.ACCOUNTKEY) q
         ON BILL.ACCOUNTKEY = q.ACCOUNTKEY
WHERE  BillRunKey = @BillRunKey
       AND BatchIdentifier = @BatchIdentifier 
	   AND BillTypeKey = @BillTypeKey "};
            }
        }

        /// <summary>
        /// {0} is the account key and {1} the row count for TOP; {2} and {3} are spliced in before
        /// ORDER BY as extra conditions. All four are formatted into the text rather than bound.
        /// The newest BILLDATE comes first.
        /// </summary>
        public override string GetLastNBillsKey
        {
            get
            {
                return @"SELECT TOP {1} BILL.BILLKEY FROM Billing.BILL BILL WHERE ACCOUNTKEY ={0} AND REVERSEFLAG ='N'  AND POSTEDFLAG='Y' {2} {3} ORDER BY BILLDATE DESC";
            }
        }

        /// <summary>
        /// {0} sets how many of the latest posted, non-reversed, non-interim bills of the account
        /// and bill type are included. Each line item contributes ACTUALAMT when it is positive and
        /// LINEITEMAMT otherwise. Example: ACTUALAMT 0 with LINEITEMAMT 30 adds 30. Only setups
        /// flagged INCLUDEINBUDGETEDAMOUNTFLAG = 'Y' count, and SUM yields NULL when nothing
        /// matches.
        /// </summary>
        public override string PrincipalTotalForPastNBillsQuery
        {
            get
            {
                return @"          
                        SELECT SUM(CASE
                                     WHEN LI.ACTUALAMT > 0 THEN
                                      LI.ACTUALAMT
                                     ELSE
                                      LI.LINEITEMAMT
                                   END)
                          FROM BILLING.LINEITEM LI
                         INNER JOIN (select top {0} billkey
                                       from billing.bill
                                               where ACCOUNTKEY=@AccountKey
                                                 and BILLTYPEKEY=@BillTypeKey
                                                 and    REVERSEFLAG = 'N'
                                                 and POSTEDFLAG = 'Y' AND INTERIMFLAG='N'
                                      order by billdate desc) AS PastNBills
                            ON LI.BILLKEY = PastNBills.BILLKEY
                     INNER JOIN BILLING.LINEITEMSETUP LIS ON LIS.LINEITEMSETUPKEY = LI.LINEITEMSETUPKEY 
                     AND LIS.INCLUDEINBUDGETEDAMOUNTFLAG = 'Y'
                    ";
            }
        }

        public override string BudgetedTotalForPastNBillsQuery
        {
            get
            {
                return @"          
                        SELECT SUM(LI.LINEITEMAMT)
                          FROM BILLING.LINEITEM LI
                         INNER JOIN (select top {0} billkey
                                       from billing.bill
                                               where ACCOUNTKEY=@AccountKey
                                                 and BILLTYPEKEY=@BillTypeKey
                                                 and    REVERSEFLAG = 'N'
                                                 and POSTEDFLAG = 'Y' AND INTERIMFLAG='N'
                                      and BILLDATE < @CurrentDate
                                      order by billdate desc) AS PastNBills
                            ON LI.BILLKEY = PastNBills.BILLKEY 
                            where BUDGETEDAMOUNTFLAG = 'Y'
                    ";
            }
        }        

        /// <summary>
        /// Appends a WHERE clause to the inherited CumulativeVariance text, so that text must end
        /// where a WHERE can follow. It must also expose an alias bill and the columns billkey,
        /// VARIANCE and SETTLEMENT. Each bill in the run with budgetbillingplankey above 1 gets
        /// CUMVARIAMT = VARIANCE - SETTLEMENT; for example, 120 - 20 gives 100.
        /// </summary>
        public override string UpdateCumulativeVarianceForBillRun
        {
            get
            {
                return @"
UPDATE B SET CUMVARIAMT= T.VARIANCE-T.SETTLEMENT
FROM BILLING.BILL B INNER JOIN 
( " + CumulativeVariance + " where bill.budgetbillingplankey>1 and bill.billrunkey=@billrunkey) T\r\non (b.billkey=T.billkey)";    
            }
        }        

        public override string UpdateOverAmtQuery
        {
            get
            {
                return (@"
UPDATE BILLING.BILL
SET    OVERAMT = (SELECT ISNULL(SUM(TranAmt), 0.0) AS OVERAMT
                  FROM   Billing.Account Acct
                         INNER JOIN Billing.AcctTran AcctTran
                           ON Acct.AccountKey = AcctTran.AccountKey
                         INNER JOIN Billing.Payment Payment
                           ON AcctTran.PayKey = Payment.PayKey
                              AND Acct.AccountKey = Payment.AccountKey
                  WHERE  Bill.AccountKey = Acct.AccountKey
                         AND AcctTran.TranDate <= @TranDate
                         AND AcctTran.TransactionDesignator = 6
                         AND UPPER(Payment.Status) = 'OVER')
WHERE  BILL.BillRunKey = @BillRunKey
       AND BILL.BatchIdentifier = @BatchIdentifier 
");
            }
        }

        public override string IsReadingForDifferentLocation
        {
            get
            {
                 return (@"
SELECT 1 
WHERE EXISTS
(SELECT 1 FROM ASSETMANAGEMENT.ASSLOC 
WHERE COMPKEY=@COMPKEY AND INSTDT > @REMDT AND INSTDT<= @READDTTM AND ADDRKEY<>@ADDRKEY)"); 
            }
        }

        public override string HasEarlierBills
        {
            get
            {
                return (@"
SELECT 1 
WHERE EXISTS
    (SELECT 1 
     FROM Billing.Bill A 
     INNER JOIN Billing.Bill B ON A.PreviousBillKey = B.BillKey
	 WHERE B.BillRunKey = @BillRunKey)"); 
            }
        }

        /// <summary>
        /// Rows with BillKey 1 are left out of this check and the two after it.
        /// </summary>
        public override string HasUnpostedBills
        {
            get
            {
                return (@"
SELECT 1 
WHERE EXISTS
    (SELECT 1 
     FROM Billing.Bill
       WHERE BillRunKey = @BillRunKey
       AND UPPER(PostedFlag) = 'N'
       AND BillKey != 1)"); 
            }
        }

        /// <summary>
        /// Compares against the server clock through GETDATE() rather than a parameter. Bills with
        /// a NULL DELINQUENTDATE never match.
        /// </summary>
        public override string HasDelinquentBills
        {
            get
            {
                return (@"
SELECT 1 
WHERE EXISTS
    (SELECT 1 
     FROM Billing.Bill
       WHERE BillRunKey = @BillRunKey
       AND DELINQUENTDATE < GETDATE()
       AND BillKey != 1)"); 
            }
        }

        public override string HasReversedBills
        {
            get
            {
                return (@"
SELECT 1 
WHERE EXISTS
    (SELECT 1 
     FROM Billing.Bill
       WHERE BillRunKey = @BillRunKey
       AND UPPER(REVERSEFLAG)='Y'
       AND BillKey != 1)"); 
            }
        }

        /// <summary>
        /// A transaction counts as a payment when its paykey is above 1 and it links through a line
        /// item to a bill in the run.
        /// </summary>
        public override string HasPaymentApplied
        {
            get
            {
                return (@"
SELECT 1 
WHERE EXISTS
    (SELECT 1 
     FROM billing.accttran accttran 
     INNER JOIN billing.lineitem lineitem on accttran.lineitemkey=lineitem.lineitemkey 
     INNER JOIN billing.bill bill on lineitem.billkey=bill.billkey
       WHERE bill.billrunkey = @BillRunKey
       AND accttran.paykey > 1)"); 
            }
        }

        /// <summary>
        /// Returns an empty string, so any hint the caller splices into its SQL adds nothing on SQL
        /// Server.
        /// </summary>
        public override string GetIndexOverrideHint
        {
            get { return string.Empty; }
        }

        public override string IsLatestPenaltyRun
        {
            get
            {
                return string.Format(@"
SELECT 1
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
                return @"INSERT INTO BILLING.ACCTTRAN
                            (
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
                return @"UPDATE SETSCHRES
				          SET SETSCHRES.SETTLEMENTLINEITEMKEY = 			
						      LI.LINEITEMKEY
						      FROM BILLING.LINEITEM LI
						      INNER JOIN BILLING.SETTLEMENTSCHEDULE SETSCH
								        ON LI.LINEITEMSETUPKEY = SETSCH.SETTLEMENTLINEITEMSETUPKEY						
						      INNER JOIN BILLING.BILL
								        ON LI.BILLKEY = BILL.BILLKEY
						      INNER JOIN BILLING.BUDGETBILLINGPLAN BBP								        
								        ON Bill.BILLTYPEKEY         = BBP.BILLTYPEKEY
								        AND Bill.ACCOUNTKEY          = BBP.ACCOUNTKEY
						      INNER JOIN BILLING.SETTLEMENT SETL
								        ON BBP.BUDGETBILLINGPLANKEY         = SETL.BUDGETBILLINGPLANKEY
								        AND SETL.SETTLEMENTKEY              = SETSCH.SETTLEMENTKEY
						      INNER JOIN BILLING.SETTLEMENTSCHEDULE SETSCHRES
								        ON SETSCHRES.SETTLEMENTSCHEDULEKEY = SETSCH.SETTLEMENTSCHEDULEKEY
								        AND SETSCHRES.SETTLEMENTLINEITEMSETUPKEY = LI.LINEITEMSETUPKEY
						      WHERE SETSCHRES.SETTLEMENTLINEITEMKEY  = 1
								        AND SETSCHRES.ADDDTTM <= LI.ADDDTTM
                                        AND ((SETSCHRES.SETTLEMENTSCHEDULEDDATE <= @BillingPeriodToDate)
                                                OR (SETL.FORCESETTLEBYDATE IS NOT NULL AND SETL.FORCESETTLEBYDATE <= @BillingPeriodToDate))
								        AND BILL.BILLRUNKEY = @BillRunKey";
            }
        }
    }
}
