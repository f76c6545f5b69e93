namespace Welririx.CT.Business
{
    public interface IAdvancedApproval
    {
    }
}
