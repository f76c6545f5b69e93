using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// Deposit transactions loaded for a line item.
    /// </summary>
    public interface IDepositTransactionCollection : IComponentCollection
    {
        Result LoadAllLineItemDebts(long lineItemKey);
    }
}
