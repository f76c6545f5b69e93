/*
 * Gives an application fee's keys, amount and application, sets its paid state against the total,
 * and sums what is still owed on the fee and its deposit.
 */
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CDR
{
    /// <summary>
    /// An application fee.
    /// </summary>
    public interface IFee : IComponent
    {
        int ApplicationFeeKey { get; set; }
        long LineItemKey { get; }
        decimal TotalAmount { get; }
        IFeeApplication Application { get; }
        Result SetPaidStatusFlag(FeeStatus status, double amount);
        Result GetCDRApplicationFeePayOffAmount(ref double amount);
        Result GetCDRInitialDepositPayOffAmount(ref double amount);
    }
}
