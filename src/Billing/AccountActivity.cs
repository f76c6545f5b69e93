using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// An activity on an account, one row of Billing.AccountActivity: a one-off charge of a line
    /// item setup, billed with the account's next bill (BillKey 1 until then).
    /// </summary>
    public class AccountActivity : Component, IAccountActivity
    {
        public AccountActivity() : base("Billing.AccountActivity", "AccountActivityKey") { }

        public IAccount Account { get { return Ref<IAccount>("AccountKey"); } set { SetRef("AccountKey", value); } }
        public IOneoffCharge OneoffCharge { get { return Ref<IOneoffCharge>("OneoffChargeKey"); } }
        public ILineItemSetup LineItemSetup { get { return Ref<ILineItemSetup>("LineItemSetupKey"); } }
    }
}
