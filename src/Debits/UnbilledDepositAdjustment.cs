/*
 * An unbilled deposit adjustment debit: its payment transaction, cast to IDepositTransaction, and
 * its charge keys carry the deposit adjustment key taken from DebitKey.
 */
using Welririx.Core;
using Welririx.CDR;

namespace Welririx.Billing.Debits
{
    public class UnbilledDepositAdjustment : UnbilledDepositBase
    {
        //Defect 23472 - Record Level Committment issue while paying debits
        public override IBillingTransaction CreatePaymentTransaction()
        {
            IBillingTransaction pyTransaction = base.CreatePaymentTransaction();
            ((IDepositTransaction)pyTransaction).DepositAdjustment.DepositAdjustmentKey = (int)DebitKey;
            return pyTransaction;
        }
        protected override IChargeKeys GetChargeKeys()
        {
            return new ChargeKeys { DepositAdjustmentKey = (int)DebitKey };
        }
    }
}
