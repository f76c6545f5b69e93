namespace Welririx.Billing
{
    /// <summary>
    /// The kind of charge a line item setup makes (LINEITEMSETUP.TYPEINDICATOR).
    /// </summary>
    public enum LineItemSetupTypeIndicator
    {
        None = 0,
        OneOffCharge = 1,
        ChargeTransferOut = 2,
        Adjustment = 3,
        UtilityDeposit = 4,
        UtilityDepositAdjustment = 5,
        CustomerDepositCharge = 6,
        CustomerFeeCharge = 7,
        CustomerFeeDrawFee = 8,
        DisconnectionRelated = 9
    }
}
