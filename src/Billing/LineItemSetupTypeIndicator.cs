namespace Welririx.Billing
{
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
