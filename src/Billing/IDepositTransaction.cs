/*
 * Implemented by DepositTransaction, which maps each reference member below to a Billing.DepTran
 * key column through Ref.
 */
using Welririx.CDR;

namespace Welririx.Billing
{
    /// <summary>
    /// A deposit transaction (Billing.DepTran).
    /// </summary>
    public interface IDepositTransaction : IBillingTransaction, IDepositTransactionBase
    {
        ILineItem LineItem { get; }
        IFee ApplicationFee { get; }
        IDepositAdjustment DepositAdjustment { get; }
        IDepositCharge DepositCharge { get; }
    }
}
