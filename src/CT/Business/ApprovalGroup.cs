using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CT.Business
{
    /// <summary>
    /// A group of line item types reviewed under one approval scheme. Group 1 needs no workflow:
    /// its items are approved on submission.
    /// </summary>
    public class ApprovalGroup : Component, IApprovalGroup
    {
        public ApprovalGroup() : base("CT.ApprovalGroup", "ApprovalGroupKey") { }

        public int ApprovalGroupKey { get { return Get<int>("ApprovalGroupKey"); } }

        /// <summary>Gives the group's scheme; a group without one is an error.</summary>
        public Result GetApprovalScheme(IBillingApproval approval, ref IApprovalScheme scheme)
        {
            Result result = Result.Success;

            if (Get<int>("ApprovalSchemeKey") <= 1)
            {
                result += new Result(this, 0, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("NoApprovalScheme", this));
            }
            else
            {
                scheme = Ref<IApprovalScheme>("ApprovalSchemeKey");
            }
            return result;
        }
    }
}
