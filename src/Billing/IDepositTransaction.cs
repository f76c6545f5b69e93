using Welririx.CDR;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IDepositTransaction : IBillingTransaction, IDepositTransactionBase
    {
        ILineItem LineItem { get; }
        IFee ApplicationFee { get; }
        IDepositAdjustment DepositAdjustment { get; }
        IDepositCharge DepositCharge { get; }
    }
}
