using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// An activity recorded on an account, such as a discount charge.
    /// </summary>
    public interface IAccountActivity : IComponent
    {
        IAccount Account { get; set; }
        IOneoffCharge OneoffCharge { get; }
        ILineItemSetup LineItemSetup { get; }
    }
}
