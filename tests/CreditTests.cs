/*
 * Each test seeds an account, one credit and the debits it can pay, then passes the credit and the
 * debit rows to Seed.Apply and reads back the payment transactions written. The Charge and
 * LineItem helpers seed a debit with its charge transaction and return the row that Seed.Apply
 * takes. DebtPayments renders the written payments as text, so one string comparison checks
 * amounts, targets and order. In every test here the debits are paid in the order they are passed,
 * and each one takes the smaller of its amount and what is left of the credit.
 */
using System;
using Welririx.Billing.Debits;
using Welririx.Core;
using Xunit;

namespace Welririx.Billing.Tests
{
    /// <summary>
    /// The credits other than a payment applied to debits: what is left of an overpayment, of a
    /// credit adjustment, a transfer from another account and a discount.
    /// </summary>
    public class CreditTests
    {
        /// <summary>An unbilled one-off charge of the account; its debit row.</summary>
        private static object[] Charge(int account, decimal amount, out int charge)
        {
            charge = Db.Insert("Billing.OneoffCharge", "OneoffChargeKey", "AccountKey, Amount", account, amount);
            Seed.AcctTran(account, amount, TransactionDesignator.Charge, TransactionType.Charge, "OneoffChargeKey", charge);
            // The 1 passed where LineItem passes its line item key is why DebtPayments, which
            // tests LineItemKey > 1, labels payments of this charge with C.
            return Seed.Row(LineItemSetupTypeIndicator.OneOffCharge, 1, account, charge, TransactionDesignator.Charge, 1, amount);
        }

        /// <summary>A line item of the bill with its charge; its debit row.</summary>
        private static object[] LineItem(int account, int bill, decimal amount, out int lineItem)
        {
            // Unlike Charge, the row carries the line item key itself and the bill key, so
            // payments of it are labelled L with that key.
            lineItem = Seed.LineItem(bill, LineItemSetupTypeIndicator.None);
            Seed.AcctTran(account, amount, TransactionDesignator.Charge, TransactionType.Charge, "LineItemKey", lineItem);
            return Seed.Row(LineItemSetupTypeIndicator.None, lineItem, account, lineItem, TransactionDesignator.Charge, bill, amount);
        }

        /// <summary>The debt payments that the credit's applies (selected by the condition on a) paid, in order.</summary>
        private static string DebtPayments(string applies, params object[] values)
        {
            // p is each transaction with TransactionType 9, and a is the transaction named by p's
            // RefTranNo; the caller's condition on a selects the credit's applies. For example, a
            // line item of 50 paid in full renders as L<key>=-50.00/50.00, the payment's amount
            // and then the apply's, with entries space-separated in TranNo order.
            return Db.Value("SELECT string_agg(CASE WHEN p.LineItemKey > 1 THEN 'L' || p.LineItemKey ELSE 'C' || p.OneoffChargeKey END || '=' || p.TranAmt::numeric(18,2)"
                + " || '/' || a.TranAmt::numeric(18,2), ' ' ORDER BY p.TranNo) FROM Billing.AcctTran p JOIN Billing.AcctTran a ON a.TranNo = p.RefTranNo"
                + " WHERE p.TransactionType = 9 AND " + applies, values);
        }

        [Fact]
        public void UnappliedPartOfAnOverpaymentPaysDebitsWithRefundsReferringToIt()
        {
            TestDatabase.Start();
            int account = Seed.Account(), bill = Seed.Bill(account), lineItem, charge;
            var payment = Seed.Payment(account, 100m, "OVER");
            int overpayment = Seed.AcctTran(account, -100m, TransactionDesignator.Payment, TransactionType.Payment, "PayKey", payment.PaymentKey);
            // 30 applied before; 20 transferred tomorrow does not count yet.
            Seed.AcctTran(account, 30m, TransactionDesignator.Refund, TransactionType.Payment, "PayKey, RefTranNo", payment.PaymentKey, overpayment);
            Db.Insert("Billing.AcctTran", "TranNo", "AccountKey, TranAmt, RefTranNo, TranDate", account, 20m, overpayment, DateTime.Today.AddDays(1));
            var credit = new OverPaymentCredit(Seed.Transaction(overpayment));
            // CreditAmount is read before anything is applied: 100 overpaid minus the 30 already
            // refunded.
            Assert.Equal(70m, credit.CreditAmount);

            // The 70 pays the 50 line item in full and 20 of the 40 charge, in the order the rows
            // are passed.
            var result = Seed.Apply(credit, LineItem(account, bill, 50m, out lineItem), Charge(account, 40m, out charge));

            Assert.True(result.IsSuccess, result.ToString());
            // The applies are matched by the payment key and by their reference to the
            // overpayment, so payments made by other credits are not counted.
            Assert.Equal("L" + lineItem + "=-50.00/50.00 C" + charge + "=-20.00/20.00", DebtPayments("p.PayKey = @p0 AND a.PayKey = @p0 AND a.RefTranNo = @p1"
                + " AND a.TransactionDesignator = 12 AND a.TransactionType = 2", payment.PaymentKey, overpayment));
            // The fully paid line item is marked Y. The charge, paid only 20 of 40, is not
            // checked.
            Assert.Equal("Y", Db.Value("SELECT PaidStat FROM Billing.LineItem WHERE LineItemKey = @p0", lineItem));
        }

        [Fact]
        public void UnappliedPartOfACreditAdjustmentPaysDebitsWithAppliesReferringToItsFirstTransaction()
        {
            TestDatabase.Start();
            int account = Seed.Account(), billedOn = Seed.LineItem(Seed.Bill(account), LineItemSetupTypeIndicator.Adjustment), charge;
            var adjustment = ServerApplication.NewComponent<IAdjustment>();
            adjustment.AdjustmentKey = Db.Insert("Billing.Adjustment", "AdjustmentKey", "AccountKey, Amount, AdjustmentDateTime", account, -60m, Seed.Yesterday);
            adjustment.LoadByKey().Assert();
            // first is the adjustment's own transaction, which its applies must refer to. The 15
            // already applied against it leaves 45 of the 60.
            int first = Seed.AcctTran(account, -60m, TransactionDesignator.Adjustment, TransactionType.AccountAdjustment, "AdjustmentKey, LineItemKey", adjustment.AdjustmentKey, billedOn);
            Seed.AcctTran(account, 15m, TransactionDesignator.Adjustment, TransactionType.CreditApplied, "AdjustmentKey, RefTranNo", adjustment.AdjustmentKey, first);

            // The 45 left pays 45 of the 50 charge.
            var result = Seed.Apply(new AdjustmentCredit(adjustment), Charge(account, 50m, out charge));

            Assert.True(result.IsSuccess, result.ToString());
            string applies = "a.AdjustmentKey = @p0 AND a.RefTranNo = @p1 AND a.LineItemKey = @p2 AND a.TransactionDesignator = 1 AND a.TransactionType = 4";
            Assert.Equal("C" + charge + "=-45.00/45.00", DebtPayments(applies, adjustment.AdjustmentKey, first, billedOn));
            // A new AdjustmentCredit for the same adjustment finds nothing left, so the applies
            // written above count against it.
            Assert.Equal(0m, new AdjustmentCredit(adjustment).CreditAmount);
        }

        [Fact]
        public void TransferMovesAnOverpaymentToAnotherAccountWhoseDebitsItThenPays()
        {
            TestDatabase.Start();
            int source = Seed.Account(), destination = Seed.Account(), charge;
            var payment = Seed.Payment(source, 30m, "OVER");
            int overpayment = Seed.AcctTran(source, -30m, TransactionDesignator.Payment, TransactionType.Payment, "PayKey", payment.PaymentKey);
            int setup = Db.Insert("Billing.LineItemSetup", "LineItemSetupKey", "TypeIndicator", (int)LineItemSetupTypeIndicator.Adjustment);
            int billType = Db.Insert("Billing.BillType", "BillTypeKey", "BillType", "DEST");
            // The factory varies only the source transaction. Everything else, the 30 of
            // TransferPayment type sent to destination with the adjustment setup, bill type and
            // source account number, ends up in the destination's adjustment and its comment.
            Func<long, TransferCredit> transfer = from => new TransferCredit(30m, from, TransactionType.TransferPayment, destination, setup, billType, "SRC-1");

            // A source transaction number with no row makes Transfer fail with the expected code.
            var missing = transfer(999999999).Transfer();
            Assert.False(missing.IsSuccess);
            Assert.Equal(2518968L, missing.Code);

            var credit = transfer(overpayment);
            // Transfer must succeed before Seed.Apply, because the applies checked below refer to
            // credited, the destination's transaction that the transfer writes.
            var transferred = credit.Transfer();
            Assert.True(transferred.IsSuccess, transferred.ToString());
            var result = Seed.Apply(credit, Charge(destination, 50m, out charge));

            Assert.True(result.IsSuccess, result.ToString());
            // The source account's row takes the overpayment: nothing is left of it to apply.
            int moved = Db.Key("SELECT TranNo FROM Billing.AcctTran WHERE RefTranNo = @p0 AND AccountKey = @p1 AND TranAmt = 30 AND TransactionType = 16", overpayment, source);
            Assert.Equal(0m, new OverPaymentCredit(Seed.Transaction(overpayment)).CreditAmount);
            // The destination's adjustment (one only) and its transaction refer to that row.
            int adjustment = Db.Key("SELECT max(AdjustmentKey) FROM Billing.Adjustment WHERE AccountKey = @p0 HAVING count(*) = 1", destination);
            // One concatenated string checks the adjustment's amount, status, user, designator,
            // setup, bill type and the moved row it refers to. It also checks whether the comment
            // text names the amount and the source account.
            Assert.Equal("-30.0000 U TESTER 18 " + setup + " " + billType + " " + moved + " true", Db.Value("SELECT a.Amount || ' ' || a.Status || ' ' || a.AdjustedBy || ' ' || a.TransactionDesignator"
                + " || ' ' || a.AdjTypeSuKey || ' ' || a.BillTypeKey || ' ' || a.RefTranNo || ' ' || (c.Text = '($30.00) transferred credit from Account #SRC-1')"
                + " FROM Billing.Adjustment a JOIN Billing.Comments c ON c.CommentsKey = a.CommentsKey WHERE a.AdjustmentKey = @p0", adjustment));
            int credited = Db.Key("SELECT TranNo FROM Billing.AcctTran WHERE AccountKey = @p0 AND AdjustmentKey = @p1 AND TranAmt = -30"
                + " AND TransactionDesignator = 18 AND TransactionType = 6 AND RefTranNo = @p2", destination, adjustment, moved);
            // The transferred 30 pays 30 of the 50 charge, through applies that refer to credited
            // and to the destination's adjustment.
            Assert.Equal("C" + charge + "=-30.00/30.00", DebtPayments("a.RefTranNo = @p0 AND a.AdjustmentKey = @p1 AND a.TransactionType = 2", credited, adjustment));
        }

        [Fact]
        public void DiscountPaysTheBillsDebitsWithInternalAppliesReferringToTheDiscount()
        {
            TestDatabase.Start();
            int account = Seed.Account(), bill = Seed.Bill(account), first, second;
            var discount = ServerApplication.NewComponent<IOneoffCharge>();
            discount.OneoffChargeKey = Db.Insert("Billing.OneoffCharge", "OneoffChargeKey", "AccountKey, Amount", account, -10m);
            discount.LoadByKey().Assert();
            // The applies checked below must refer to this -10 discount transaction and be marked
            // internal.
            int discountTransaction = Seed.AcctTran(account, -10m, TransactionDesignator.EarlyPaymentDiscount, TransactionType.Discount, "OneoffChargeKey", discount.OneoffChargeKey);

            // The discount of 10 pays the 6 line item in full and then 4 of the 8 one.
            var result = Seed.Apply(new DiscountCredit(discount), LineItem(account, bill, 6m, out first), LineItem(account, bill, 8m, out second));

            Assert.True(result.IsSuccess, result.ToString());
            Assert.Equal("L" + first + "=-6.00/6.00 L" + second + "=-4.00/4.00", DebtPayments("a.RefTranNo = @p0 AND a.OneoffChargeKey = @p1 AND a.InternalFlag = 'Y'"
                + " AND a.TransactionDesignator = 14 AND a.TransactionType = 4", discountTransaction, discount.OneoffChargeKey));
            // PaidStat in line item key order: Y for the first line item, fully paid, and N for
            // the second, with 4 of its 8 still owed.
            Assert.Equal("YN", Db.Value("SELECT string_agg(PaidStat, '' ORDER BY LineItemKey) FROM Billing.LineItem WHERE BillKey = @p0", bill));
            // Nothing is left of the discount after 6 + 4.
            Assert.Equal(0m, new DiscountCredit(discount).CreditAmount);
        }
    }
}
