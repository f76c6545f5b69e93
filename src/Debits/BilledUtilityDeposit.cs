/*
 * A billed deposit whose reported unpaid amount is capped by the live account payoff, and whose
 * paid status is settled by an account-level check of the deposit debt without using the isPaid
 * argument.
 */
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing.Debits
{
    public class BilledUtilityDeposit : BilledDepositBase
    {
        private decimal _unpaidAmount;
        public override decimal UnpaidAmount
        {
            get
            {
                decimal calculatedPayOff = decimal.MaxValue;//no valid value
                // Only account keys above 1 trigger the payoff lookup; otherwise calculatedPayOff
                // stays at decimal.MaxValue and the stored amount is returned.
                if (this.AccountKey > 1)// value of 1 is uninitialized valid value of account key
                {
                    calculatedPayOff = GetUnpaidBalance();
                }
                // The smaller value wins, so a stored 40 with a payoff of 30 reads as 30.
                return (calculatedPayOff < _unpaidAmount) ? calculatedPayOff : _unpaidAmount;
            }
            set
            {
                _unpaidAmount = value;
            }
        }

        protected override Result SetDebitStatusInternal(bool isPaid)
        {
            Result result = Result.Success;
            IAccount account = ServerApplication.NewComponent<IAccount>();
            account.AccountKey = AccountKey;
            result += account.VerifyFullyPaidStatusOnDepositDebt();
            return result;
        }
    }
}
