using System;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// The penalty table of a penalty code from its effective date on.
    /// </summary>
    public class PenaltyTable : Component
    {
        public PenaltyTable() : base("Billing.PenaltyTable", "PenaltyTableKey") { }

        public int PenaltyTableKey { get { return Get<int>("PenaltyTableKey"); } set { this["PenaltyTableKey"] = value; } }
        public int PenaltyCodeKey { get { return Get<int>("PenaltyCodeKey"); } set { this["PenaltyCodeKey"] = value; } }
        public DateTime EffectiveDate { get { return Get<DateTime>("EffectiveDate"); } set { this["EffectiveDate"] = value; } }
    }
}
