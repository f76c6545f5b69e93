using Welririx.Core;

namespace Welririx.CT.Business
{
    /// <summary>
    /// The approval group of a line item type; group 1 has no workflow.
    /// </summary>
    public interface IApprovalGroup
    {
        int ApprovalGroupKey { get; }
        Result GetApprovalScheme(IBillingApproval approval, ref IApprovalScheme scheme);
    }
}
