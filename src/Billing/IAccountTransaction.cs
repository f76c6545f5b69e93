using System;
using Welririx.CDR;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Resources;

namespace Welririx.Billing
{
    public interface IAccountTransaction : IBillingTransaction, IAccountTransactionBase
    {
        IAccountTransaction ReferenceTransaction { get; set; }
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
