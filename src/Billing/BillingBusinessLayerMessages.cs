namespace Welririx.Billing
{
    /// <summary>
    /// Message codes of the billing components, used as Result codes.
    /// </summary>
    public enum BillingBusinessLayerMessages : long
    {
        NO_ACCOUNT_FOUND_FOR_ACCOUNTKEY,
        UNABLE_TO_ALLOCATE_ACCOUNT,
        FAILED_TO_LOAD_AVG_ANNUAL_CONSUMPTION_SETUP_RECORDS,
        COULD_NOT_LOAD_AVG_ANNUAL_CONSUMPTION_SETUP_RECORDS
    }
}
