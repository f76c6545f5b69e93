namespace Welririx.CT.Business
{
    public enum ApprovalStyle
    {
        Direct
    }
}
