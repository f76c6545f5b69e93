using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CT.Business
{
    public interface IBillingApprovalDetail
    {
        IBillingApproval GetBillingApprovalInstance();
        Result SaveApproval(ApprovalStatus status, int previousLevelKey);
    }
}
