using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IDepositTransactionCollection : IComponentCollection
    {
        Result LoadAllLineItemDebts(long lineItemKey);
    }
}
