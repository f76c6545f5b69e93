using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CT.Business
{
    /// <summary>
    /// Saves the decisions taken on a billing approval.
    /// </summary>
    public interface IBillingApprovalDetail
    {
        IBillingApproval GetBillingApprovalInstance();
        Result SaveApproval(ApprovalStatus status, int previousLevelKey);
    }
}
