using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IAccountTransactionCollection : IComponentCollection
    {
        Result LoadFirstAdjustmentTransaction(int adjustmentKey);
        Result LoadAllLineItemDebts(long lineItemKey);
    }
}
