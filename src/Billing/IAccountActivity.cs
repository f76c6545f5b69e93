using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IAccountActivity : IComponent
    {
        IAccount Account { get; set; }
        IOneoffCharge OneoffCharge { get; }
        ILineItemSetup LineItemSetup { get; }
    }
}
