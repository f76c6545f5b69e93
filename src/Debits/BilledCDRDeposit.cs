/*
 * Adds nothing of its own; all behaviour is inherited from BilledDepositBase.
 */
namespace Welririx.Billing.Debits
{
    public class BilledCDRDeposit : BilledDepositBase
    {
    }
}
