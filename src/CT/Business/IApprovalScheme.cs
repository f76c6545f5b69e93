using Welririx.Core;

namespace Welririx.CT.Business
{
    public interface IApprovalScheme
    {
        ApprovalStyle ApprovalStyle { get; }
        IEventHandler EarlyRejectionFormula { get; }
        IEventHandler EarlyFinalApprovalFormula { get; }
        IEventHandler PostRejectionFormula { get; }
        IEventHandler PostFinalApprovalFormula { get; }
        Result ValidateApprovalEntity(IBillingApproval approval);
        Result GetInitialApprovalLevel(IBillingApproval approval, out IApprovalLevel initialLevel);
        Result GetUsersHighestApprovalLevel(ref IApprovalLevel level);
    }
}
