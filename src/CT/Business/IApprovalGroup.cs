using Welririx.Core;

namespace Welririx.CT.Business
{
    public interface IApprovalGroup
    {
        int ApprovalGroupKey { get; }
        Result GetApprovalScheme(IBillingApproval approval, ref IApprovalScheme scheme);
    }
}
