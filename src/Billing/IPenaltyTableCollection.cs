using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>
    /// The penalty tables of a penalty code.
    /// </summary>
    public interface IPenaltyTableCollection
    {
        ComponentBatchFlags BatchFlags { get; set; }
        int MaxRecords { get; set; }
        Result Load(DBOperativeCollection select, DBOperativeCollection where, DBOperativeCollection orderBy);
    }
}
