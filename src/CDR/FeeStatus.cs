namespace Welririx.CDR
{
    /// <summary>
    /// The paid state of an application fee (APFEE.STAT); each value is the character code the column holds.
    /// </summary>
    public enum FeeStatus
    {
        Paid,
        UnPaid,
        ReadyToProcess
    }
}
