using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface ILineItemSetup : IComponent
    {
        int LineItemSetupKey { get; set; }
        bool IsDeposit { get; }
    }
}
