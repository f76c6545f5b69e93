using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A deposit charged to an account.
    /// </summary>
    public interface IDepositCharge : IComponent
    {
        int DepositChargeKey { get; set; }
        Result SetPaidStatusFlag(bool isPaid);
    }
}
