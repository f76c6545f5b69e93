using Welririx.Core;

namespace Welririx.Billing
{
    public interface IPaidStatusFlagManager
    {
        bool IsFullyPaid { get; set; }
        Result GetBilledLineItem(out ILineItem lineItem);
    }
}
