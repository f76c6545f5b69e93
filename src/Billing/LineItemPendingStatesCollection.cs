using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// The pending states of line items, loaded through common IDs of entity
    /// LineItemPendingStates (ComponentCollection.Load).
    /// </summary>
    public class LineItemPendingStatesCollection : ComponentCollection<LineItemPendingState>, ILineItemPendingStatesCollection
    {
    }
}
