namespace Welririx.Billing
{
    /// <summary>
    /// The kind of a transaction (TRANSACTIONTYPE); the values are the database codes.
    /// </summary>
    public enum TransactionType
    {
        DebtPayment = 9,
        AccountAdjustment = 6,
        Charge = 1,
        ClosingChargeReverse = 15,
        CreditApplied = 4,
        DepositCharge = 8,
        DepositClosingChargePayment = 13,
        DepositClosingChargeReverse = 14,
        DepositClosingCredit = 12,
        DepositPayment = 10,
        Discount = 3,
        Payment = 2,
        PaymentAppliedDeposit = 11,
        Refund = 7,
        Reversal = 5,
        TransferPayment = 16
    }
}
