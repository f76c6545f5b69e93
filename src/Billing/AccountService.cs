using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A service that an account takes, one row of Billing.AccountService.
    /// </summary>
    public class AccountService : Component, IAccountService
    {
        public AccountService() : base("Billing.AccountService", "AccountServiceKey") { }

        public int AccountServiceKey { get { return Get<int>("AccountServiceKey"); } set { this["AccountServiceKey"] = value; } }
    }
}
