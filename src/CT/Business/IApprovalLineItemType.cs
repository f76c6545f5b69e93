namespace Welririx.CT.Business
{
    public interface IApprovalLineItemType
    {
        IApprovalGroup ApprovalGroup { get; }
    }
}
