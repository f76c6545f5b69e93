using System;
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
        /// Deposit debts are the deposits issue's; not yet written.
        /// </summary>
        public Result VerifyFullyPaidStatusOnDepositDebt() { throw new NotImplementedException(); }
    }
}
