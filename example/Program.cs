/*
 * Seeds a database with an account, a bill, two debts and payments through raw SQL, then drives
 * the billing services over those rows and prints each outcome. Main sets the shared _database
 * field before any seeding, because Key runs every statement on it. The debits are loaded, sorted
 * and filtered once, and that one list is reused by the payment and by the over-payment. The
 * Result of each later step is added into one value, and its success picks the exit code, 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Billing.BillingCommon.Cache;
using Welririx.Billing.Debits;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.BatchProcessing;
using Welririx.Core.Configuration;
using Welririx.Core.Data;
using Welririx.Core.Data.Paging;
using Welririx.Core.Data.Provider;
using Welririx.CT.Business;
using Welririx.Resources;

namespace Welririx.Billing.Example
{
    /// <summary>
    /// Starts the server application stand-in on the database that WELRIRIX_DB names and calls the
    /// billing libraries: cash rounding, a billing context, a payment applied to the debits of a new
    /// account, then a line for each of the other services.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Shared by Main and Key; assigned once before the first Key call.
        /// </summary>
        private static IDBProvider _database;

        public static int Main()
        {
            _database = new PgSqlProvider(Environment.GetEnvironmentVariable("WELRIRIX_DB"));
            // The same employee ID is later written into CT.ApprovalLevelUser, which makes this
            // user a member of the seeded approval level.
            var user = new AccessUser(new Employee { EmployeeID = "EXAMPLE" }, _database);
            ServerApplication.Start(new SysConfig { Culture = new CultureInfo("en-NZ"), LogDestinationFile = "logs/Welririx.log" }, user);

            decimal cash = 12.34m, rounding;
            // cash is passed by ref, so the line below prints the amount the rounding rules left,
            // and rounding holds the part taken off.
            new Rounding().DetermineAmountToRound("Cash", ref cash, out rounding);
            Console.WriteLine("Cash 12.34 is taken as {0} (rounding {1})", cash, rounding);

            // Transactions added while the lambda runs pass through the rules of the running
            // contexts, because AccountTransaction.Add evaluates every context.
            var result = BillingProcessContextService.RunInContext(new PenaltyRunContext(7), () =>
            {
                Console.WriteLine("In context: {0} #{1}", BillingProcessContextService.CurrentSourceType, BillingProcessContextService.CurrentSourceKey);
                return Result.Success;
            });
            // This result is overwritten when the payment and bill type load, so the context run
            // does not affect the exit code.
            Console.WriteLine("Context run: {0}", result.IsSuccess ? "success" : result.ToString());

            // An account with a billed charge of 100.00 and an unbilled one-off charge of 30.00.
            int account = Key("INSERT INTO Billing.Account (AccountNumber) VALUES ('EX-1') RETURNING AccountKey");
            int billTypeKey = Key("INSERT INTO Billing.BillType (BillType) VALUES ('WATER') RETURNING BillTypeKey");
            int bill = Key("INSERT INTO Billing.Bill (AccountKey, BillTypeKey, DueDate) VALUES (@p0, @p1, @p2) RETURNING BillKey", account, billTypeKey, DateTime.Today);
            // The billed debt is 100 and the one-off charge is 30, so 130 is owed and the payment
            // of 120 leaves 10.
            int lineItem = Key("INSERT INTO Billing.LineItem (BillKey, LineItemAmt) VALUES (@p0, 100) RETURNING LineItemKey", bill);
            int charge = Key("INSERT INTO Billing.OneoffCharge (AccountKey, Amount) VALUES (@p0, 30) RETURNING OneoffChargeKey", account);
            // Debts are written as positive amounts and dated yesterday.
            Key("INSERT INTO Billing.AcctTran (AccountKey, LineItemKey, TranAmt, TranDate, TransactionDesignator, TransactionType) VALUES (@p0, @p1, 100, @p2, 10, 1) RETURNING TranNo", account, lineItem, DateTime.Today.AddDays(-1));
            Key("INSERT INTO Billing.AcctTran (AccountKey, OneoffChargeKey, TranAmt, TranDate, TransactionDesignator, TransactionType) VALUES (@p0, @p1, 30, @p2, 10, 1) RETURNING TranNo", account, charge, DateTime.Today.AddDays(-1));
            int payKey = Key("INSERT INTO Billing.Payment (AccountKey, Amount, ReceivedDttm, Method) VALUES (@p0, 120, @p1, 'Check') RETURNING PayKey", account, DateTime.Today);

            // The two rows below give values for the first 14 columns only, so the last six
            // columns stay DBNull.
            var debits = new DataTable();
            foreach (var column in new[] { "TypeIndicator", "LineItemKey", "PenaltyKey", "AccountKey", "DebitKey", "BillTypeKey", "DesigType", "BillingFamily", "BillKey", "BillDueDate", "LineItemPending", "AllocatedAmount", "UnpaidAmount", "PaidStatus", "AddDateTime", "PaySpecificOrder", "BillTypePayOrder", "PayOrder", "PayAppRule", "PayDepositFirst" })
                debits.Columns.Add(column, typeof(object));
            // This is the debt billed on the line item, due today, with 100 unpaid.
            debits.Rows.Add(DBNull.Value, lineItem, 1, account, lineItem, billTypeKey, 10, DBNull.Value, bill, DateTime.Today, "N", 100m, 100m, "N");
            // BillKey and LineItemKey of 1 mean none, so this row is the 30.00 charge that has not
            // been billed yet.
            debits.Rows.Add("1", 1, 1, account, charge, 1, 10, DBNull.Value, 1, DBNull.Value, DBNull.Value, 30m, 30m, "N");

            var payment = ServerApplication.NewComponent<IPayment>();
            payment.PaymentKey = payKey;
            var billType = ServerApplication.NewComponent<IBillType>();
            billType.BillTypeKey = billTypeKey;
            // The + operator combines both load results, so a failure in either one stops the
            // payment below.
            result = payment.LoadByKey() + billType.LoadByKey();

            Console.WriteLine("Balance before the payment: {0:0.00}", new AccountBalance(user).GetAccountTotalBalance(account, 1));
            // ToList materialises the sorted and filtered debits, so both credits work on the same
            // objects in the same order.
            var ordered = DebitService.FilterPaymentRulesByBillType(billType, DebitService.SortUnpaidDebitsPerBillTypePayOrder(billType, DebitService.LoadDebits(debits))).ToList();
            foreach (var debit in ordered)
                Console.WriteLine("Debit {0} ({1}): {2:0.00}", debit.DebitKey, debit.GetType().Name, debit.UnpaidAmount);
            // One list collects the bill types paid by both the payment and the over-payment.
            var appliedBillTypes = new List<int>();
            if (result.IsSuccess) result += PaymentService.ApplyCreditToDebits(new PaymentCredit(payment), ordered, appliedBillTypes);
            Console.WriteLine("Payment of 120.00: {0}, bill types paid: {1}", result.IsSuccess ? "applied" : result.ToString(), string.Join(", ", appliedBillTypes));
            Console.WriteLine("Balance after the payment: {0:0.00}", new AccountBalance(user).GetAccountTotalBalance(account, 1));

            // An earlier over-payment of 10.00 pays what is left.
            int overKey = Key("INSERT INTO Billing.Payment (AccountKey, Amount, ReceivedDttm, Method, Status) VALUES (@p0, 10, @p1, 'Check', 'OVER') RETURNING PayKey", account, DateTime.Today.AddDays(-2));
            var overpayment = ServerApplication.NewComponent<IAccountTransaction>();
            // The over-payment is a negative amount, like every payment row. Key returns the new
            // TranNo, which LoadByKey then reads.
            overpayment.TransactionNumber = Key("INSERT INTO Billing.AcctTran (AccountKey, PayKey, TranAmt, TranDate, TransactionDesignator, TransactionType) VALUES (@p0, @p1, -10, @p2, @p3, @p4) RETURNING TranNo",
                account, overKey, DateTime.Today.AddDays(-2), (int)TransactionDesignator.Payment, (int)TransactionType.Payment);
            result += overpayment.LoadByKey();
            // Nothing refers to this transaction yet, so its CalculateUnappliedOverPaymentAmount
            // as of today sums only its own -10 and negates it to 10, the amount still owed.
            if (result.IsSuccess) result += PaymentService.ApplyCreditToDebits(new OverPaymentCredit(overpayment), ordered, appliedBillTypes);
            Console.WriteLine("Over-payment of 10.00: {0}, balance now {1:0.00}", result.IsSuccess ? "applied" : result.ToString(), new AccountBalance(user).GetAccountTotalBalance(account, 1));

            // The other services, a line each.
            Console.WriteLine("Billing SQL for this database: {0}", QueryService.ResolveFor<BillingQueryService>().GetType().Name);
            IAccount cachedAccount;
            // cachedAccount is read only when TryGetValue succeeds.
            Console.WriteLine("Account cache: {0}", new CacheManager().AccountProxyCache.TryGetValue(account, out cachedAccount).IsSuccess ? "account " + cachedAccount.AccountKey : "not found");
            var directDebits = new DirectDebitSetupCache();
            // The cycle days are loaded for the window from today to one month ahead before the
            // extract date is asked for a bill due in 14 days.
            directDebits.LoadDirectDebitSetupCycleDays(user, DateTime.Today, DateTime.Today.AddMonths(1));
            Console.WriteLine("Direct debit extract date for a bill due {0:d}: {1:d}", DateTime.Today.AddDays(14), directDebits.CalculateExtractDate(user, DateTime.Today, DateTime.Today.AddDays(14), 3));
            result += ProcessLog.Save(account, "Example exception", "Example", 1, user, UserExceptionProcessType.Billing, 1);
            Console.WriteLine("Batch process exceptions logged: {0}", ProcessLog.GetSystemExceptionsCount(1, UserExceptionProcessType.Billing, user));
            Hashtable batchManagerInfo;
            // batchManagerInfo is read only when the lookup succeeds; otherwise the line prints
            // that there is no default server.
            Console.WriteLine("Batch manager for billing: {0}", new BatchManager(user).GetBillingBatchManagerConfigInfo("Billing", out batchManagerInfo).IsSuccess ? batchManagerInfo.Count + " settings" : "no default server");
            Key("INSERT INTO Billing.FeatureSwitch (FeatureSwitchKey, ActiveFlag) VALUES (@p0, 'Y') RETURNING FeatureSwitchKey", (int)BillingFeatureSwitches.AdvancedApproval);
            // The cache is cleared after the switch row is inserted, so later switch checks don't
            // rest on a collection read before that insert.
            HelperMethods.ClearFeatureSwitchCollectionCache();
            int scheme = Key("INSERT INTO CT.ApprovalScheme (ApprovalStyle) VALUES ('H') RETURNING ApprovalSchemeKey");
            // The supervisor level approves up to 500, and the adjustment submitted below is 50.
            int level = Key("INSERT INTO CT.ApprovalLevel (ApprovalSchemeKey, ApprovalLevelName, LevelSequence, ApproveUptoAmt) VALUES (@p0, 'Supervisor', 1, 500) RETURNING ApprovalLevelKey", scheme);
            Key("INSERT INTO CT.ApprovalLevelUser (ApprovalLevelKey, EmployeeID) VALUES (@p0, 'EXAMPLE') RETURNING ApprovalLevelKey", level);
            int group = Key("INSERT INTO CT.ApprovalGroup (ApprovalSchemeKey) VALUES (@p0) RETURNING ApprovalGroupKey", scheme);
            // ApprovalAmt is 50, and the line item type hangs off the group of the same scheme.
            var approval = new BillingApproval { UserInfo = user, LineItemTypeKey = Key("INSERT INTO CT.ApprovalLineItemType (ApprovalGroupKey) VALUES (@p0) RETURNING ApprovalLineItemTypeKey", group), ApprovalAmt = 50m };
            result += new AdvancedApproval(approval).Submit();
            Console.WriteLine("Adjustment of 50.00 submitted for approval: {0}", approval.ApprovalStatus);
            DataTablePager reviewed;
            result += CustomViews.Adjustments.GetReviewedAdjustments(out reviewed);
            Console.WriteLine("Reviewed adjustments: {0}, WelririxDecimals {1}", reviewed.Table.Rows.Count, HelperMethods.IsFeatureSwitchActivated(BillingFeatureSwitches.WelririxDecimals) ? "on" : "off");
            // Any failed step added into result after the loads makes the process exit with 1.
            return result.IsSuccess ? 0 : 1;
        }

        /// <summary>Runs one seeding statement; values go in as @p0, @p1, ...</summary>
        private static int Key(string sql, params object[] values)
        {
            // Each value becomes @p0, @p1 and so on in argument order, so the placeholders in the
            // SQL must follow that order.
            var parameters = new DBParameterCollection();
            for (int i = 0; i < values.Length; i++) parameters.Add(new DBParameter("@p" + i, values[i], DbType.Object));
            object key;
            // Assert is applied to the Result of ExecuteScalar. The statement must return a single
            // value, so every seeding insert ends with RETURNING.
            _database.ExecuteScalar(sql, parameters, out key).Assert();
            // Keys are converted to int, including TranNo values that AccountTransaction reads as
            // long.
            return Convert.ToInt32(key);
        }
    }
}
