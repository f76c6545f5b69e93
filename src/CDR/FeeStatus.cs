namespace Welririx.CDR
{
    /// <summary>
    /// The paid state of an application fee (APFEE.STAT); each value is the character code the column holds.
    /// UnPaid and ReadyToProcess (part paid, its application in process) are outstanding.
    /// </summary>
    public enum FeeStatus
    {
        Paid = 'P',
        UnPaid = 'U',
        ReadyToProcess = 'I'
    }
}
