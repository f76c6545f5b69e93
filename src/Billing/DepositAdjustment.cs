using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// An adjustment of an account's deposit, one row of Billing.DepositAdjustment. Its debt and
    /// payments are the deposit transactions that carry its key.
    /// </summary>
    public class DepositAdjustment : Component, IDepositAdjustment
    {
        public DepositAdjustment() : base("Billing.DepositAdjustment", "DepositAdjustmentKey") { }

        public int DepositAdjustmentKey { get { return Get<int>("DepositAdjustmentKey"); } set { this["DepositAdjustmentKey"] = value; } }
    }
}
