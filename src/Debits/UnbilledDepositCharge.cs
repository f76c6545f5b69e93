/*
 * An unbilled deposit charge debit whose payment transaction and charge keys carry the deposit
 * charge key from DebitKey, and whose paid flag is set on that deposit charge.
 */
using Welririx.Core;
using Welririx.CDR;

namespace Welririx.Billing.Debits
{
    public class UnbilledDepositCharge : UnbilledDepositBase
    {
        //Defect 23472 - Record Level Committment issue while paying debits
        public override IBillingTransaction CreatePaymentTransaction()
        {
            IBillingTransaction pyTransaction = base.CreatePaymentTransaction();
            ((IDepositTransaction)pyTransaction).DepositCharge.DepositChargeKey = (int)DebitKey;
            return pyTransaction;
        }

        protected override Result SetDebitStatusInternal(bool isPaid)
        {
            IDepositCharge depositCharge = ServerApplication.NewComponent<IDepositCharge>();
            depositCharge.DepositChargeKey = (int)DebitKey;
            Result result = depositCharge.LoadByKey();
            // The flag is written only after a successful load that found the charge; otherwise
            // the load result is returned unchanged.
            if (result.IsSuccess && !result.IsNoDataFound)
                result += depositCharge.SetPaidStatusFlag(isPaid);
            return result;
        }
        protected override IChargeKeys GetChargeKeys()
        {
            return new ChargeKeys { DepositChargeKey = (int)DebitKey };
        }
    }
}
