using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.CT.Business
{
    /// <summary>
    /// One level of an approval scheme: the employees who hold it (CT.ApprovalLevelUser) may pass
    /// an item on and approve amounts up to ApproveUptoAmount. A co-sign level needs a second
    /// person: the submitter can neither approve there nor act there as a reviewer.
    /// </summary>
    public class ApprovalLevel : Component, IApprovalLevel
    {
        public ApprovalLevel() : base("CT.ApprovalLevel", "ApprovalLevelKey") { }

        /// <summary>Setting the key makes this the level of that key, read from the database.</summary>
        public int ApprovalLevelKey
        {
            get
            {
                return Get<int>("ApprovalLevelKey");
            }
            set
            {
                this["ApprovalLevelKey"] = value;
                Result result = LoadByKey();
                if (result.IsNoDataFound)
                {
                    result += new Result(this, 0, ResultSeverity.Error, "Approval level " + value + " not found");
                }
                result.Assert();
            }
        }

        public string ApprovalLevelName { get { return Get<string>("ApprovalLevelName"); } }

        public bool IsCoSignRequired { get { return GetFlag("CoSignRequiredFlag"); } }

        public decimal ApproveUptoAmount { get { return Get<decimal>("ApproveUptoAmt"); } }

        public IApprovalScheme ApprovalScheme { get { return Ref<IApprovalScheme>("ApprovalSchemeKey"); } }

        private int LevelSequence { get { return Get<int>("LevelSequence"); } }

        public bool CanApprove(IBillingApproval approval)
        {
            return CanApprove(approval, true);
        }

        /// <summary>
        /// The current user can pass the item on at this level and the amount is within its limit;
        /// at a co-sign level only a reviewer (asReviewer) approves, never the submitter.
        /// </summary>
        public bool CanApprove(IBillingApproval approval, bool asReviewer)
        {
            return CanPreApprove(approval, asReviewer) && (asReviewer || !IsCoSignRequired) && approval.ApprovalAmt <= ApproveUptoAmount;
        }

        public bool CanPreApprove(IBillingApproval approval)
        {
            return CanPreApprove(approval, true);
        }

        /// <summary>
        /// The current user holds this level. Acting as a reviewer at a co-sign level, the user
        /// must not be the submitter.
        /// </summary>
        public bool CanPreApprove(IBillingApproval approval, bool asReviewer)
        {
            string employeeId = UserInfo.Employee.EmployeeID;
            if (ApprovalLevelKey <= 1 || (asReviewer && IsCoSignRequired && approval.SubmittedBy == employeeId))
            {
                return false;
            }

            object holders;
            Provider.ExecuteScalar("SELECT COUNT(*) FROM CT.ApprovalLevelUser WHERE ApprovalLevelKey = @ApprovalLevelKey AND EmployeeID = @EmployeeID",
                new DBParameterCollection
                {
                    new DBParameter("@ApprovalLevelKey", ApprovalLevelKey, DbType.Int32),
                    new DBParameter("@EmployeeID", employeeId, DbType.String)
                },
                out holders).Assert();
            return Converter.ConvertToInt64(holders) > 0;
        }

        /// <summary>
        /// The level above this one in the scheme; at the top, the level "none" (key 1) and an
        /// error. The chain is the same for a submitter and a reviewer.
        /// </summary>
        public Result GetNextLevel(out IApprovalLevel nextLevel, IBillingApproval approval, bool isSubmitting)
        {
            Result result = Result.Success;
            object key;

            result += Provider.ExecuteScalar(
                "SELECT ApprovalLevelKey FROM CT.ApprovalLevel WHERE ApprovalSchemeKey = @ApprovalSchemeKey AND LevelSequence = "
                + "(SELECT MIN(LevelSequence) FROM CT.ApprovalLevel WHERE ApprovalSchemeKey = @ApprovalSchemeKey AND LevelSequence > @LevelSequence)",
                new DBParameterCollection
                {
                    new DBParameter("@ApprovalSchemeKey", Get<int>("ApprovalSchemeKey"), DbType.Int32),
                    new DBParameter("@LevelSequence", LevelSequence, DbType.Int32)
                },
                out key);

            nextLevel = ServerApplication.NewComponent<IApprovalLevel>(UserInfo);
            nextLevel.ApprovalLevelKey = result.IsSuccess && Converter.CastToInt(key) > 1 ? Converter.CastToInt(key) : 1;
            if (result.IsSuccess && nextLevel.ApprovalLevelKey == 1)
            {
                result += new Result(this, 0, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("NoHigherApprovalLevel", this));
            }
            return result;
        }

        /// <summary>
        /// Where a rejection at this level sends the item: the configured rejection level (key 1 =
        /// rejected for good). A user who cannot act here gets this same level back, which the
        /// caller treats as not eligible.
        /// </summary>
        public Result GetRejectionLevel(IBillingApprovalDetail detail, out IApprovalLevel rejectionLevel)
        {
            if (!CanPreApprove(detail.GetBillingApprovalInstance(), true))
            {
                rejectionLevel = this;
            }
            else
            {
                rejectionLevel = ServerApplication.NewComponent<IApprovalLevel>(UserInfo);
                rejectionLevel.ApprovalLevelKey = Get<int>("RejectionLevelKey");
            }
            return Result.Success;
        }
    }
}
