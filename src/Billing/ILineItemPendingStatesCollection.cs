using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Billing
{
    public interface ILineItemPendingStatesCollection : IComponentCollection
    {
        Result Load(DBOperativeCollection select, DBOperativeCollection where, DBOperativeCollection orderBy);
    }
}
