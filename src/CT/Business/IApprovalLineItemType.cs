namespace Welririx.CT.Business
{
    /// <summary>
    /// The line item type of an approval.
    /// </summary>
    public interface IApprovalLineItemType
    {
        IApprovalGroup ApprovalGroup { get; }
    }
}
