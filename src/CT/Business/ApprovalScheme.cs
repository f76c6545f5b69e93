using System.Data;
using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.CT.Business
{
    /// <summary>
    /// The rules of an approval: its style, its levels (CT.ApprovalLevel, lowest LevelSequence
    /// first) and the formulas that may decide early or run after the final decision. A formula
    /// is an event handler key; 1 means none.
    /// </summary>
    public class ApprovalScheme : Component, IApprovalScheme
    {
        public ApprovalScheme() : base("CT.ApprovalScheme", "ApprovalSchemeKey") { }

        public ApprovalStyle ApprovalStyle { get { return Get<ApprovalStyle>("ApprovalStyle"); } }

        public IEventHandler EarlyRejectionFormula { get { return EventHandlers.Find(Get<int>("EarlyRejectionFormulaKey")); } }

        public IEventHandler EarlyFinalApprovalFormula { get { return EventHandlers.Find(Get<int>("EarlyFinalApprovalFormulaKey")); } }

        public IEventHandler PostRejectionFormula { get { return EventHandlers.Find(Get<int>("PostRejectionFormulaKey")); } }

        public IEventHandler PostFinalApprovalFormula { get { return EventHandlers.Find(Get<int>("PostFinalApprovalFormulaKey")); } }

        private int ApprovalSchemeKey { get { return Get<int>("ApprovalSchemeKey"); } }

        /// <summary>The scheme needs at least one level, and the amount cannot be negative.</summary>
        public Result ValidateApprovalEntity(IBillingApproval approval)
        {
            Result result = Result.Success;
            object levels;

            result += Provider.ExecuteScalar("SELECT COUNT(*) FROM CT.ApprovalLevel WHERE ApprovalSchemeKey = @ApprovalSchemeKey",
                new DBParameterCollection { new DBParameter("@ApprovalSchemeKey", ApprovalSchemeKey, DbType.Int32) }, out levels);

            if (result.IsSuccess && Converter.ConvertToInt64(levels) == 0)
            {
                result += new Result(this, 0, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("NoApprovalLevels", this));
            }
            if (approval.ApprovalAmt < 0)
            {
                result += new Result(this, 0, ResultSeverity.Error, ServerApplication.Strings.LoadLocalString("NegativeApprovalAmount", approval));
            }
            return result;
        }

        /// <summary>The submitter's entry level: the lowest level of the scheme the current user holds; null when none.</summary>
        public Result GetInitialApprovalLevel(IBillingApproval approval, out IApprovalLevel initialLevel)
        {
            return FindUsersLevel("MIN", out initialLevel);
        }

        /// <summary>The highest level of the scheme the current user holds; left as it is when none.</summary>
        public Result GetUsersHighestApprovalLevel(ref IApprovalLevel level)
        {
            Result result = Result.Success;
            IApprovalLevel highest;
            result += FindUsersLevel("MAX", out highest);
            if (highest != null)
            {
                level = highest;
            }
            return result;
        }

        /// <summary>The level at the lowest (MIN) or highest (MAX) sequence among those the current user holds.</summary>
        private Result FindUsersLevel(string aggregate, out IApprovalLevel level)
        {
            Result result = Result.Success;
            object key;
            level = null;

            result += Provider.ExecuteScalar(
                "SELECT ApprovalLevelKey FROM CT.ApprovalLevel WHERE ApprovalSchemeKey = @ApprovalSchemeKey AND LevelSequence = "
                + "(SELECT " + aggregate + "(L.LevelSequence) FROM CT.ApprovalLevel L JOIN CT.ApprovalLevelUser U ON U.ApprovalLevelKey = L.ApprovalLevelKey "
                + "WHERE L.ApprovalSchemeKey = @ApprovalSchemeKey AND U.EmployeeID = @EmployeeID)",
                new DBParameterCollection
                {
                    new DBParameter("@ApprovalSchemeKey", ApprovalSchemeKey, DbType.Int32),
                    new DBParameter("@EmployeeID", UserInfo.Employee.EmployeeID, DbType.String)
                },
                out key);

            if (result.IsSuccess && Converter.CastToInt(key) > 1)
            {
                level = ServerApplication.NewComponent<IApprovalLevel>(UserInfo);
                level.ApprovalLevelKey = Converter.CastToInt(key);
            }
            return result;
        }
    }
}
