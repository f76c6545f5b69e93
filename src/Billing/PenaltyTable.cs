using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// The penalty table of a penalty code from its effective date on.
    /// </summary>
    public class PenaltyTable : Component
    {
        public PenaltyTable() : base("Billing.PenaltyTable", "PenaltyTableKey") { }

        public int PenaltyTableKey { get { return Get<int>("PenaltyTableKey"); } }
    }
}
