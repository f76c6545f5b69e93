using Welririx.Core;

namespace Welririx.Billing
{
    /// <summary>
    /// A charge whose paid status is kept with that of the line item it was billed on.
    /// </summary>
    public interface IPaidStatusFlagManager
    {
        bool IsFullyPaid { get; set; }
        Result GetBilledLineItem(out ILineItem lineItem);
    }
}
