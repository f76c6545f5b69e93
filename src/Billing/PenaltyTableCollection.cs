using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>
    /// Penalty tables, loaded through common IDs of entity PenaltyTable.
    /// </summary>
    public class PenaltyTableCollection : ComponentCollection<PenaltyTable>, IPenaltyTableCollection
    {
        /// <summary>
        /// Loads the penalty tables the operatives select; finding none is reported as no data found.
        /// </summary>
        public new Result Load(DBOperativeCollection select, DBOperativeCollection where, DBOperativeCollection orderBy)
        {
            Result result = Result.Success;
            result += base.Load(select, where, orderBy);
            if (result.IsSuccess && Count == 0)
            {
                result += Result.NoDataFound(this, "No penalty table found");
            }
            return result;
        }
    }
}
