using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    /// <summary>
    /// The pending states (holds) recorded for a line item.
    /// </summary>
    public interface ILineItemPendingStatesCollection : IComponentCollection
    {
        Result Load(DBOperativeCollection select, DBOperativeCollection where, DBOperativeCollection orderBy);
    }
}
