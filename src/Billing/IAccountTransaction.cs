/*
 * Account transaction contract. LineItem.SetPaidStatusFlagAndValidateDebts loads a line item's
 * debts as these and follows OneoffCharge and Adjustment from each to carry the line item's paid
 * status to the charges it bills.
 */
using System;
using Welririx.CDR;
using Welririx.Core;
using Welririx.Resources;

namespace Welririx.Billing
{
    /// <summary>
    /// An account transaction (Billing.AcctTran): a charge, payment or credit on an account.
    /// </summary>
    public interface IAccountTransaction : IBillingTransaction, IAccountTransactionBase
    {
        IAccountTransaction ReferenceTransaction { get; set; }
        /// <summary>
        /// A debt whose OneoffCharge or Adjustment key is 1 or less bills neither, so LineItem
        /// skips it before casting the charge to IPaidStatusFlagManager.
        /// </summary>
        ILineItem LineItem { get; }
        IAdjustment Adjustment { get; }
        IOneoffCharge OneoffCharge { get; }
        IFee ApplicationFee { get; }
        IEmployee TransactionBy { get; set; }
        DateTime TransactionDateTime { get; set; }
        DateTime AddedDateTime { get; set; }
        Result CalculateUnappliedOverPaymentAmount(DateTime asOfDate, out double amount);
        Result CreatePaymentRoundingTransaction(int accountKey, int creditKey, double amount, TransactionDesignator designator);
    }
}
