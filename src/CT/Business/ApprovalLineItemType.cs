using Welririx.Core.Business;

namespace Welririx.CT.Business
{
    /// <summary>
    /// A type of item that needs approval (an adjustment type); its approval group decides who reviews it.
    /// </summary>
    public class ApprovalLineItemType : Component, IApprovalLineItemType
    {
        public ApprovalLineItemType() : base("CT.ApprovalLineItemType", "ApprovalLineItemTypeKey") { }

        public IApprovalGroup ApprovalGroup { get { return Ref<IApprovalGroup>("ApprovalGroupKey"); } }
    }
}
