namespace Welririx.Billing
{
    /// <summary>
    /// What a transaction is for (TRANSACTIONDESIGNATOR); the values are the database codes.
    /// </summary>
    public enum TransactionDesignator
    {
        Adjustment = 1,
        Deposit = 3,
        Payment = 6,
        LateFee = 8,
        FinanceCharge = 9,
        Charge = 10,
        Discount = 11,
        Rebate = 4,
        DepositInterest = 2,
        Deposits = 3,
        Debit = 14,
        Disconnection = 15,
        DisconnectionFee = 16,
        EarlyPaymentDiscount = 17,
        LineAdjustment = 18,
        LinePayment = 7,
        MiscDesignator = 13,
        Refund = 12
    }
}
