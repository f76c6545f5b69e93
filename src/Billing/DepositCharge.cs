using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A deposit charged to an account, one row of Billing.DepositCharge. Its debt and payments
    /// are the deposit transactions that carry its key.
    /// </summary>
    public class DepositCharge : Component, IDepositCharge, IPaidStatusFlagManager
    {
        public DepositCharge() : base("Billing.DepositCharge", "DepositChargeKey") { }

        public int DepositChargeKey { get { return Get<int>("DepositChargeKey"); } set { this["DepositChargeKey"] = value; } }
        public bool IsFullyPaid { get { return GetFlag("FullyPaidStat"); } set { SetFlag("FullyPaidStat", value); } }

        /// <summary>
        /// Saves the paid status of the deposit charge and of the line item it was billed on.
        /// </summary>
        public Result SetPaidStatusFlag(bool isPaid)
        {
            return HelperMethods.SetPaidStatusFlag(this, isPaid);
        }

        public Result GetBilledLineItem(out ILineItem lineItem)
        {
            return AccountTransaction.GetBilledLineItem(UserInfo, "Billing.DepTran", "DepositChargeKey", DepositChargeKey, out lineItem);
        }
    }
}
