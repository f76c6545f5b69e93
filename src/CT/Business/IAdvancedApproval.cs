namespace Welririx.CT.Business
{
    /// <summary>
    /// An approval workflow for a billing entity.
    /// </summary>
    public interface IAdvancedApproval
    {
    }
}
