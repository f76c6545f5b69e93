/*
 * Provides shared behaviour for billed deposit debits. The unpaid balance is computed for the
 * whole account through a helper. Paying a debit writes a negative deposit payment transaction,
 * then, when the credit supplies one, a matching apply transaction linked to it. Each payment
 * transaction carries this debit's account, line item and designator. When one exists, the first
 * deposit transaction found for the line item also supplies its fee, deposit adjustment and
 * deposit charge keys. GetChargeKeys reads the same three keys through the same lookup.
 */
using System;
using Welririx.Core;
using Welririx.CDR;
using Welririx.Core.Business;

namespace Welririx.Billing.Debits
{
    public class BilledDepositBase : BilledDebit
    {
        public override decimal GetUnpaidBalance()
        {
            Result result = Result.Success;
            // A new line item component is created only to supply its UserInfo; no key is set on
            // it, and the payoff is looked up by AccountKey rather than by LineItemKey.
            ILineItem payOffLineItem = ServerApplication.NewComponent<ILineItem>();
            double payOffAmount = BillingCommon.HelperMethods.VerifyDepositPayoffAmount(payOffLineItem.UserInfo, AccountKey, Double.MaxValue);
            if (!result.IsSuccess)
            {
                throw new ResultException("Unable to determine the unpaid balance", result);
            }
            // Convert.ToDecimal throws OverflowException if the returned double lies outside
            // decimal's range.
            return Convert.ToDecimal(payOffAmount);
        }

        public override Result PayDebit(IBillingCredit credit, Decimal applyAmount)
        {
            Result result = Result.Success;

            IBillingTransaction payTransaction = CreatePaymentTransaction();
            // The payment is recorded as a negative amount and the apply transaction below as the
            // positive one, so applying 25 writes -25 and +25.
            payTransaction.Amount = -1 * applyAmount;
            // The credit fills in its own details on the payment before it is added, and each Add
            // result is folded into result with +=.
            credit.SetCreditInformation(payTransaction);
            result += payTransaction.Add();

            IBillingTransaction applyTransaction = credit.CreateApplyTransaction();
            // The apply step runs only when the payment add succeeded and the credit returned a
            // transaction; it is cast to IAccountTransaction and tied to the payment through the
            // payment's TransactionNumber.
            if (result.IsSuccess && applyTransaction != null)
            {
                ((IAccountTransaction)applyTransaction).DepositTransaction.DepositTransactionNumber = payTransaction.TransactionNumber;
                applyTransaction.Amount = applyAmount;
                result += applyTransaction.Add();
            }

            return result;
        }

        /// <summary>
        /// Create a deposit payment transaction.  This transaction is created with the information based on this
        /// debit object.  To this end, this method only provides the payment type and the transaction designator.
        /// </summary>
        /// <returns>A deposit transaction</returns>
        public override IBillingTransaction CreatePaymentTransaction()
        {
            IDepositTransaction depositTransaction = ServerApplication.NewComponent<IDepositTransaction>();
            depositTransaction.TransactionType = TransactionType.DepositPayment;
            depositTransaction.TransactionDesignator = Designator;
            depositTransaction.Account.AccountKey = AccountKey;
            depositTransaction.LineItem.LineItemKey = LineItemKey;
            //Setting Application Key, Deposit Adjustment Key and Deposit Charge Key
            SetLineItemChargeKey(depositTransaction);
            return depositTransaction;
        }
        //Method added to set the application Key, Deposit Adjustment Key and Deposit Charge Key in Deposit Payment Transaction
        private void SetLineItemChargeKey(IDepositTransaction payTransaction)
        {
            IDepositTransactionCollection depositTransactionCollection = ServerApplication.NewComponent<IDepositTransactionCollection>();
            // Only the first deposit transaction in the loaded collection is used; when the line
            // item has none, the three keys on the payment are left as they were.
            depositTransactionCollection.LoadAllLineItemDebts(LineItemKey).Assert();
            if (depositTransactionCollection.Count > 0)
            {
                IDepositTransaction depositTransaction = (IDepositTransaction)depositTransactionCollection[0];
                payTransaction.ApplicationFee.ApplicationFeeKey = depositTransaction.ApplicationFee.ApplicationFeeKey;
                payTransaction.DepositAdjustment.DepositAdjustmentKey = depositTransaction.DepositAdjustment.DepositAdjustmentKey;
                payTransaction.DepositCharge.DepositChargeKey = depositTransaction.DepositCharge.DepositChargeKey;
            }
        }
        //Method overriden to add the charge keys to the payment transaction created for Deposit Payment
        protected override IChargeKeys GetChargeKeys()
        {
            IDepositTransactionCollection depositTransactionCollection = ServerApplication.NewComponent<IDepositTransactionCollection>();
            depositTransactionCollection.LoadAllLineItemDebts(LineItemKey).Assert();
            if (depositTransactionCollection.Count > 0)
            {
                IDepositTransaction depositTransaction = (IDepositTransaction)depositTransactionCollection[0];
                return new ChargeKeys
                {
                    FeeKey = depositTransaction.ApplicationFee.ApplicationFeeKey,
                    DepositAdjustmentKey = depositTransaction.DepositAdjustment.DepositAdjustmentKey,
                    DepositChargeKey = depositTransaction.DepositCharge.DepositChargeKey
                };
            }
            // With no deposit transaction for the line item, an empty ChargeKeys is returned
            // instead of null.
            return new ChargeKeys();
        }
    }
}
