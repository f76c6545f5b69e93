using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A customer account, one row of Billing.Account.
    /// </summary>
    public class Account : Component, IAccount
    {
        public Account() : base("Billing.Account", "AccountKey") { }

        public int AccountKey { get { return Get<int>("AccountKey"); } set { this["AccountKey"] = value; } }
        public string Number { get { return Get<string>("AccountNumber"); } }

        /// <summary>
        /// The account is under a payment arrangement (ArrangedFlag); its payments are then
        /// recorded against the arrangement of the bill type.
        /// </summary>
        public bool IsArranged { get { return GetFlag("ArrangedFlag"); } }

        /// <summary>
        /// Loads the account and saves whether its deposit debt is fully paid: it is once nothing
        /// is left to pay off on its deposits (DepositFullyPaidStat Y, from now on in
        /// DepositFullyPaidDttm), and it is not again when a later debt leaves something owing.
        /// </summary>
        public Result VerifyFullyPaidStatusOnDepositDebt()
        {
            Result result = Result.Success;
            result += LoadByKey();
            if (result.IsSuccess && !result.IsNoDataFound)
            {
                bool isFullyPaid = HelperMethods.VerifyDepositPayoffAmount(UserInfo, AccountKey, double.MaxValue) <= 0;
                if (isFullyPaid != GetFlag("DepositFullyPaidStat"))
                {
                    SetFlag("DepositFullyPaidStat", isFullyPaid);
                    this["DepositFullyPaidDttm"] = isFullyPaid ? (object)ServerApplication.GetDateNow() : null;
                    result += Update();
                }
            }
            return result;
        }
    }
}
