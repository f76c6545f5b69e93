using System.Collections.Generic;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// One pending state of a line item, one row of Billing.LineItemPendingStates: the holds in
    /// force from the time it was added. Each key above 1 names a hold.
    /// </summary>
    public class LineItemPendingState : Component
    {
        public LineItemPendingState() : base("Billing.LineItemPendingStates", "LineItemPendingStatesKey") { }

        /// <summary>
        /// The holds in force; none means the line item is no longer pending.
        /// </summary>
        public IList<LineItemPendingStatus> Holds
        {
            get
            {
                var holds = new List<LineItemPendingStatus>();
                AddHold(holds, "PaymentArrangementKey", LineItemPendingStatus.PaymentArrangement);
                AddHold(holds, "DisputeKey", LineItemPendingStatus.Dispute);
                AddHold(holds, "CollectionsKey", LineItemPendingStatus.Collections);
                AddHold(holds, "BankruptcyKey", LineItemPendingStatus.Bankruptcy);
                AddHold(holds, "AddressLienKey", LineItemPendingStatus.AddressLien);
                AddHold(holds, "ParcelLienKey", LineItemPendingStatus.ParcelLien);
                AddHold(holds, "BudgetBillingKey", LineItemPendingStatus.Variant);
                return holds;
            }
        }

        private void AddHold(List<LineItemPendingStatus> holds, string keyColumn, LineItemPendingStatus status)
        {
            if (Get<int>(keyColumn) > 1) holds.Add(status);
        }
    }
}
