using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IDepositCharge : IComponent
    {
        int DepositChargeKey { get; set; }
        Result SetPaidStatusFlag(bool isPaid);
    }
}
