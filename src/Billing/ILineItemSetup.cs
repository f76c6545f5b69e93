using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// The setup of a kind of line item.
    /// </summary>
    public interface ILineItemSetup : IComponent
    {
        int LineItemSetupKey { get; set; }
        bool IsDeposit { get; }
    }
}
