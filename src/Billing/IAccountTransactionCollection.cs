using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// Account transactions loaded for a line item or an adjustment.
    /// </summary>
    public interface IAccountTransactionCollection : IComponentCollection
    {
        Result LoadFirstAdjustmentTransaction(int adjustmentKey);
        Result LoadAllLineItemDebts(long lineItemKey);
    }
}
