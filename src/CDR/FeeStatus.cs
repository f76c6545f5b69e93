namespace Welririx.CDR
{
    public enum FeeStatus
    {
        Paid,
        UnPaid,
        ReadyToProcess
    }
}
