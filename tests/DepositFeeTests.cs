using System;
using System.Collections.Generic;
using System.Data;
using Welririx.Billing.Debits;
using Welririx.Core;
using Xunit;

namespace Welririx.Billing.Tests
{
    /// <summary>
    /// Seeding and applying that the debit, payment, deposit, fee and credit tests share: debits
    /// are rows as DebitService loads them, applied with PaymentService.ApplyCreditToDebits.
    /// </summary>
    internal static class Seed
    {
        public static readonly DateTime Yesterday = DateTime.Today.AddDays(-1);

        private static readonly string[] DebitColumns =
        {
            "TypeIndicator", "LineItemKey", "PenaltyKey", "AccountKey", "DebitKey", "BillTypeKey", "DesigType", "BillingFamily", "BillKey", "BillDueDate",
            "LineItemPending", "AllocatedAmount", "UnpaidAmount", "PaidStatus", "AddDateTime", "PaySpecificOrder", "BillTypePayOrder", "PayOrder", "PayAppRule", "PayDepositFirst"
        };

        public static int Account() { return Db.Insert("Billing.Account", "AccountKey", "AccountNumber", "DEP"); }

        public static int Bill(int account) { return Db.Insert("Billing.Bill", "BillKey", "AccountKey, DueDate", account, DateTime.Today); }

        /// <summary>A line item of the bill, of a setup of the kind given.</summary>
        public static int LineItem(int bill, LineItemSetupTypeIndicator kind)
        {
            return Db.Insert("Billing.LineItem", "LineItemKey", "BillKey, LineItemSetupKey", bill, Db.Insert("Billing.LineItemSetup", "LineItemSetupKey", "TypeIndicator", (int)kind));
        }

        /// <summary>An account transaction of yesterday; columns after the account, amount, designator and type.</summary>
        public static int AcctTran(int account, decimal amount, TransactionDesignator designator, TransactionType type, string columns = null, params object[] values)
        {
            var all = new List<object> { account, amount, (int)designator, (int)type, Yesterday };
            all.AddRange(values);
            return Db.Insert("Billing.AcctTran", "TranNo", "AccountKey, TranAmt, TransactionDesignator, TransactionType, TranDate" + (columns == null ? "" : ", " + columns), all.ToArray());
        }

        public static IPayment Payment(int account, decimal amount, string status = "APPL")
        {
            var payment = ServerApplication.NewComponent<IPayment>();
            payment.PaymentKey = Db.Insert("Billing.Payment", "PayKey", "AccountKey, Amount, ReceivedDttm, Status", account, amount, DateTime.Today, status);
            payment.LoadByKey().Assert();
            return payment;
        }

        public static IAccountTransaction Transaction(long transactionNumber)
        {
            var transaction = ServerApplication.NewComponent<IAccountTransaction>();
            transaction.TransactionNumber = transactionNumber;
            transaction.LoadByKey().Assert();
            return transaction;
        }

        /// <summary>A debit row: its kind, line item (1 = unbilled), account, debit key, designator, bill and unpaid amount.</summary>
        public static object[] Row(LineItemSetupTypeIndicator kind, int lineItem, int account, int debitKey, TransactionDesignator designator, int bill, decimal unpaid)
        {
            return new object[] { kind.ToString(), lineItem, 1, account, debitKey, 1, ((int)designator).ToString(), null, bill, null, null, unpaid, unpaid, "N" };
        }

        /// <summary>The debit rows as the debit query returns them; columns not given are NULL.</summary>
        public static DataTable Debits(params object[][] rows)
        {
            var table = new DataTable();
            foreach (var column in DebitColumns) table.Columns.Add(column, typeof(object));
            foreach (var row in rows) table.Rows.Add(Array.ConvertAll(row, v => v ?? DBNull.Value));
            return table;
        }

        /// <summary>Loads the debit rows and applies the credit to them in that order.</summary>
        public static Result Apply(IBillingCredit credit, params object[][] rows)
        {
            return PaymentService.ApplyCreditToDebits(credit, DebitService.LoadDebits(Debits(rows)), new List<int>());
        }
    }

    /// <summary>
    /// Paying deposits and fees: billed utility and customer deposits, unbilled deposit charges and
    /// adjustments, an unbilled initial deposit and an unbilled application fee.
    /// </summary>
    public class DepositFeeTests
    {
        private static int DepTran(int account, int lineItem, decimal amount, string keyColumn, int key)
        {
            return Db.Insert("Billing.DepTran", "DepTranNo", "AccountKey, LineItemKey, TranAmt, TransactionDesignator, TransactionType, TranDttm, " + keyColumn,
                account, lineItem, amount, (int)TransactionDesignator.Deposit, (int)(amount > 0 ? TransactionType.DepositCharge : TransactionType.DepositPayment), Seed.Yesterday, key);
        }

        private static int Fee(decimal total, int application)
        {
            return Db.Insert("CDR.ApFee", "ApFeeKey", "Stat, TotalAmt, ApplicationKey", "U", total, application);
        }

        private static string DepositPaidStatus(int account)
        {
            return Db.Value("SELECT DepositFullyPaidStat || ' ' || (DepositFullyPaidDttm IS NOT NULL) FROM Billing.Account WHERE AccountKey = @p0", account);
        }

        [Fact]
        public void PaymentPaysBilledCustomerAndUtilityDepositsUpToTheAccountsDepositPayoff()
        {
            TestDatabase.Start();
            int account = Seed.Account(), bill = Seed.Bill(account);
            int customer = Seed.LineItem(bill, LineItemSetupTypeIndicator.CustomerDepositCharge), utility = Seed.LineItem(bill, LineItemSetupTypeIndicator.UtilityDeposit);
            int fee = Fee(40m, 1), charge = Db.Insert("Billing.DepositCharge", "DepositChargeKey", "FullyPaidStat", "N");
            DepTran(account, customer, 40m, "AppFeeKey", fee);
            DepTran(account, utility, 100m, "DepositChargeKey", charge);
            // An unbilled deposit credit of 30: 110 is left to pay off on the account's deposits.
            DepTran(account, 1, -30m, "DepositChargeKey", 1);
            var payment = Seed.Payment(account, 150m);

            var result = Seed.Apply(new PaymentCredit(payment),
                Seed.Row(LineItemSetupTypeIndicator.CustomerDepositCharge, customer, account, customer, TransactionDesignator.Deposit, bill, 40m),
                Seed.Row(LineItemSetupTypeIndicator.UtilityDeposit, utility, account, utility, TransactionDesignator.Deposit, bill, 100m));

            Assert.True(result.IsSuccess, result.ToString());
            // Each line payment has the keys of its line item's deposit debt; the utility deposit
            // takes only the 70 left to pay off on the account.
            Assert.Equal(customer + ":10:" + fee + ":1:-40.00 " + utility + ":10:1:" + charge + ":-70.00", Db.Value("SELECT string_agg(LineItemKey || ':' || TransactionType || ':'"
                + " || AppFeeKey || ':' || DepositChargeKey || ':' || TranAmt::numeric(18,2), ' ' ORDER BY DepTranNo) FROM Billing.DepTran WHERE PayKey = @p0", payment.PaymentKey));
            // The customer deposit's line item is paid; the utility deposit is settled on the account.
            Assert.Equal("YN", Db.Value("SELECT string_agg(PaidStat, '' ORDER BY LineItemKey) FROM Billing.LineItem WHERE BillKey = @p0", bill));
            Assert.Equal("Y true", DepositPaidStatus(account));
        }

        [Fact]
        public void OverpaymentPaysUnbilledDepositChargeAndAdjustmentWithAppliesLinkedToTheDepositPayments()
        {
            TestDatabase.Start();
            int account = Seed.Account();
            int charge = Db.Insert("Billing.DepositCharge", "DepositChargeKey", "FullyPaidStat", "N");
            int adjustment = Db.Insert("Billing.DepositAdjustment", "DepositAdjustmentKey", "Amount", 20m);
            DepTran(account, 1, 50m, "DepositChargeKey", charge);
            DepTran(account, 1, 20m, "DepositAdjustmentKey", adjustment);
            DepTran(account, 1, -10m, "DepositChargeKey", 1);
            var payment = Seed.Payment(account, 100m, "OVER");
            int overpayment = Seed.AcctTran(account, -100m, TransactionDesignator.Payment, TransactionType.Payment, "PayKey", payment.PaymentKey);

            var result = Seed.Apply(new OverPaymentCredit(Seed.Transaction(overpayment)),
                Seed.Row(LineItemSetupTypeIndicator.UtilityDeposit, 1, account, charge, TransactionDesignator.Deposit, 1, 50m),
                Seed.Row(LineItemSetupTypeIndicator.UtilityDepositAdjustment, 1, account, adjustment, TransactionDesignator.Deposit, 1, 20m));

            Assert.True(result.IsSuccess, result.ToString());
            // The adjustment takes only the 10 left to pay off. Each deposit payment has its refund
            // apply of the overpayment pointing at it.
            Assert.Equal("9:" + charge + ":1:-50.00=50.00 9:1:" + adjustment + ":-10.00=10.00", Db.Value("SELECT string_agg(d.TransactionType || ':' || d.DepositChargeKey || ':'"
                + " || d.DepositAdjustmentKey || ':' || d.TranAmt::numeric(18,2) || '=' || a.TranAmt::numeric(18,2), ' ' ORDER BY d.DepTranNo) FROM Billing.DepTran d"
                + " JOIN Billing.AcctTran a ON a.DepTranNo = d.DepTranNo AND a.RefTranNo = @p1 AND a.PayKey = @p0 AND a.TransactionDesignator = 12 AND a.TransactionType = 2"
                + " WHERE d.PayKey = @p0", payment.PaymentKey, overpayment));
            Assert.Equal("Y", Db.Value("SELECT FullyPaidStat FROM Billing.DepositCharge WHERE DepositChargeKey = @p0", charge));
            Assert.Equal("Y true", DepositPaidStatus(account));
            Assert.Equal(40m, new OverPaymentCredit(Seed.Transaction(overpayment)).CreditAmount);
        }

        [Fact]
        public void PaymentPaysAnInitialDepositAndPartOfAnApplicationFeeAndMovesTheirApplicationsOn()
        {
            TestDatabase.Start();
            int account = Seed.Account();
            int active = Db.Insert("CDR.Application", "ApplicationKey", "WorkflowFlag, Status", "Y", "AWAITINGFEE");
            int inactive = Db.Insert("CDR.Application", "ApplicationKey", "WorkflowFlag, Status", "N", "CLOSED");
            int deposit = Fee(80m, active), fee = Fee(25m, inactive);
            DepTran(account, 1, 80m, "AppFeeKey", deposit);
            Seed.AcctTran(account, 25m, TransactionDesignator.Charge, TransactionType.Charge, "AppFeeKey", fee);
            var payment = Seed.Payment(account, 90m);

            // The initial deposit's row says 100 but 80 is left to pay off on the fee.
            var result = Seed.Apply(new PaymentCredit(payment),
                Seed.Row(LineItemSetupTypeIndicator.CustomerDepositCharge, 1, account, deposit, TransactionDesignator.Deposit, 1, 100m),
                Seed.Row(LineItemSetupTypeIndicator.CustomerFeeCharge, 1, account, fee, TransactionDesignator.Charge, 1, 25m));

            // The fee's application is not in its workflow: its state stays and the payment goes on.
            Assert.True(result.IsSuccess, result.ToString());
            Assert.Equal(deposit + ":-80.00", Db.Value("SELECT string_agg(AppFeeKey || ':' || TranAmt::numeric(18,2), ' ') FROM Billing.DepTran WHERE PayKey = @p0", payment.PaymentKey));
            Assert.Equal(fee + ":9:-10.00", Db.Value("SELECT string_agg(AppFeeKey || ':' || TransactionType || ':' || TranAmt::numeric(18,2), ' ') FROM Billing.AcctTran WHERE PayKey = @p0", payment.PaymentKey));
            Assert.Equal("P:FEEPAID I:CLOSED", Db.Value("SELECT string_agg(f.Stat || ':' || a.Status, ' ' ORDER BY f.ApFeeKey) FROM CDR.ApFee f JOIN CDR.Application a ON a.ApplicationKey = f.ApplicationKey"
                + " WHERE f.ApFeeKey IN (@p0, @p1)", deposit, fee));
            Assert.Equal(15m, new UnbilledCDRFee { DebitKey = fee }.GetUnpaidBalance());
        }
    }
}
