using Welririx.Core.Business;

namespace Welririx.Resources.RateTable
{
    /// <summary>
    /// A detail line of a rate table, one row of Resources.RateTableDetail.
    /// </summary>
    public class RateTableDetail : Component, IRateTableDetail
    {
        public RateTableDetail() : base("Resources.RateTableDetail", "RateTableDetailKey") { }

        public int RateTableDetailKey { get { return Get<int>("RateTableDetailKey"); } set { this["RateTableDetailKey"] = value; } }
    }
}
