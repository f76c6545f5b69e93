/*
 * Applies a credit to unpaid debits: the amounts are moved in memory and then recorded. Before a
 * bill's debits are first paid in a run, the bill is checked for an early payment discount or a
 * deferred penalty. ApplyCreditToDebits walks the debits and calls ApplyCreditToDebit for each,
 * then rounds off the last debit it touched. ApplyCreditToDebit runs the discount and penalty
 * step. That step creates a one-off charge through CreateDiscountPenaltyOneoffCharge and posts it
 * through PostCreditToDebit, which pays without re-running the step. Per-thread fields hold the
 * current PaymentContext, the bill types found to have neither a discount nor a penalty, and the
 * bills already evaluated. ApplyCreditToDebits creates the processed-bill list, so it must have
 * run on the thread before the discount step reads that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Welririx.Core;
using Welririx.Core.Business;
using Welririx.Billing.BillingCommon;

namespace Welririx.Billing.Debits
{
    public static class PaymentService
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy. These fields are null on a thread until
        /// that thread assigns them.
        /// </summary>
        [ThreadStatic]
        private static PaymentContext _context;

        public static PaymentContext Context { get { return _context; } }

        /// <summary>
        /// Entries are only ever added, so a bill type recorded here is skipped for the rest of the
        /// thread's lifetime.
        /// </summary>
        [ThreadStatic]
        private static List<int> discountPenaltyOmittedBillTypes;

        /// <summary>
        /// This list is replaced on each ApplyCreditToDebits call, so each bill is evaluated at
        /// most once per call.
        /// </summary>
        [ThreadStatic]
        private static List<int> discountPenaltyProcessedBills;

        /// <summary>
        /// The finally block resets the context to null even on failure. Any exception is rethrown
        /// wrapped in a ResultException.
        /// </summary>
        public static void RunInContext(PaymentContext context, Action function)
        {
            _context = context;
            try
            {
                function();
            }
            catch (Exception ex)
            {
                throw new ResultException(new Result(-1, ResultSeverity.Error, "Unhandled exception in PaymentService.RunInContext", ex));
            }
            finally
            {
                _context = null;
            }
        }

        /// <summary>
        /// The steps run in this order: the eligibility check, then the discount or penalty step
        /// (which may already pay part of this debit), then distribution. For example, if
        /// Distribute returns 60 for a debit owing 60 against a credit of 100, the debit drops to 0
        /// and the credit to 40 before PayDebit records the payment.
        /// </summary>
        public static Result ApplyCreditToDebit(IBillingCredit credit, IBillingDebit unpaidDebit, IEnumerable<IBillingDebit> allDebits)
        {
            Result result = Result.Success;
            
            bool canCreditBeAppliedToThisLineItem = false;
            result += credit.CanCreditBeAppliedToThisLineItem(unpaidDebit, out canCreditBeAppliedToThisLineItem);

            if (canCreditBeAppliedToThisLineItem)
            {
                // Bill keys of 1 or less are treated as no bill. The evaluation method uses the
                // same threshold.
                if (unpaidDebit.BillKey > 1)
                    result += EvaluateAndProcessEarlyPaymentDiscountAndDeferredPenalty(credit, unpaidDebit, allDebits);

                if (result.IsSuccess)
                {
                    // Distribution runs after the discount step, so it sees any amounts that a
                    // discount or penalty posting has already reduced.
                    var distribution = DistributionService.Distribute(credit, unpaidDebit);

                    // A null or non-positive distribution leaves both the debit and the credit
                    // unchanged.
                    if (distribution != null && distribution.Amount > 0)
                    {
                        unpaidDebit.UnpaidAmount -= distribution.Amount;
                        credit.CreditAmount -= distribution.Amount;

                        if (result.IsSuccess)
                            result += unpaidDebit.PayDebit(credit, distribution.Amount);

                        if (result.IsSuccess && credit is PaymentCredit)
                            result += ValidateAndAddPaymentArrangementTransaction(distribution);

                        if (result.IsSuccess)
                            result += unpaidDebit.EvaluatePaidStatus();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// appliedBillTypes is the caller's list and is added to in place. Bill type keys of 1 or
        /// less are never recorded, and duplicates are skipped.
        /// </summary>
        public static Result ApplyCreditToDebits(IBillingCredit credit, IEnumerable<IBillingDebit> unpaidDebits, List<int> appliedBillTypes)
        {
            Result result = Result.Success;
            discountPenaltyProcessedBills = new List<int>();

            var debits = unpaidDebits.Where(x => !x.IsPaid);
            IBillingDebit lastDebitToPay = null;

            foreach (var debit in debits)
            {
                // The loop stops at the first failure or once the credit is used up.
                if (!result.IsSuccess || credit.CreditAmount <= 0) break;
                // A debit brought to zero earlier in this loop, for example by a discount credit
                // posted for its bill, is skipped here.
                if (debit.UnpaidAmount <= 0) continue;
                lastDebitToPay = debit;

                result += ApplyCreditToDebit(credit, debit, unpaidDebits);

                if (result.IsSuccess && debit.BillTypeKey > 1 && !appliedBillTypes.Contains(debit.BillTypeKey))
                    appliedBillTypes.Add(debit.BillTypeKey);
            }

            // Rounding is applied only to the last debit the loop reached, and only when every
            // step succeeded.
            if (result.IsSuccess && lastDebitToPay != null)
                result += RoundTheLastUnpaidDebit(credit, lastDebitToPay);

            return result;
        }

        /// <summary>
        /// When Rounding reports that the remaining amount needs rounding for this credit form, the
        /// remainder is written off as a negative payment transaction and the debit is marked paid.
        /// A rounding account transaction is then recorded for the same amount. For example, a
        /// remainder of 0.02 yields a payment transaction of -0.02 and a rounding transaction of
        /// 0.02.
        /// </summary>
        public static Result RoundTheLastUnpaidDebit(IBillingCredit credit, IBillingDebit lastDebitToPay)
        {
            Result result = Result.Success;
            Rounding rounding = new Rounding();
            if (rounding.DoesNeedRound(credit.CreditForm, lastDebitToPay.UnpaidAmount))
            {
                IBillingTransaction transaction = lastDebitToPay.CreatePaymentTransaction();
                transaction.Amount = lastDebitToPay.UnpaidAmount * -1;
                // The remainder is captured before UnpaidAmount is overwritten, so that the
                // rounding transaction gets the original value.
                decimal roundingBalance = lastDebitToPay.UnpaidAmount;
                lastDebitToPay.UnpaidAmount = NullDefault.DecimalDefault;

                credit.SetCreditInformation(transaction);
                result += transaction.Add();

                if (result.IsSuccess)
                    result += lastDebitToPay.SetDebitStatus(true);

                if (result.IsSuccess)
                {
                    IAccountTransaction accountTransaction = ServerApplication.NewComponent<IAccountTransaction>();
                    result += accountTransaction.CreatePaymentRoundingTransaction(credit.Account.AccountKey, credit.CreditKey, (double)roundingBalance, lastDebitToPay.Designator);
                }
            }
            
            return result;
        }

        /// <summary>
        /// This returns success without doing anything for bills keyed at 1 or less, for bill types
        /// already known to have neither a discount nor a penalty, and for bills already evaluated
        /// in this ApplyCreditToDebits call.
        /// </summary>
        private static Result EvaluateAndProcessEarlyPaymentDiscountAndDeferredPenalty(IBillingCredit credit, IBillingDebit debit, IEnumerable<IBillingDebit> debits)
        {   
            if (discountPenaltyOmittedBillTypes == null)
                discountPenaltyOmittedBillTypes = new List<int>();

            Result result = Result.Success;

            if (debit.BillKey <= 1 || discountPenaltyOmittedBillTypes.Contains(debit.BillTypeKey) || discountPenaltyProcessedBills.Contains(debit.BillKey)) return result;

            IBill bill = ServerApplication.NewComponent<IBill>();
            bill.BillKey = debit.BillKey;
            result += bill.LoadByKey();

            // The bill key is recorded before the load result is checked, so a bill that failed to
            // load is not tried again in the same call.
            discountPenaltyProcessedBills.Add(bill.BillKey);

            // The full debit list is filtered to this bill, so the sums below cover the whole bill
            // and not only the debit being paid.
            IEnumerable<IBillingDebit> filteredDebits = DebitService.FilterDebitsForBill(bill.BillKey, debits);

            if (result.IsSuccess)
            {
                //EARLY PAYMENT DISCOUNT Credit Amount
                if (bill.BillType.DiscountPenaltyType.Equals(DiscountPenaltyType.EarlyPaymentDiscount))
                {
                    // A discount applies only if the bill has not had one yet, has a positive
                    // discount amount and a set expiry date, and the credit is dated on or before
                    // that expiry.
                    if (bill.HasEarlyPayOrDeferredPenalty == false
                        && bill.DiscountExpireAmount > 0
                        && bill.DiscountExpireDate != NullDefault.DateTimeDefault
                        && credit.CreditDate <= bill.DiscountExpireDate)
                    {
                        // For example, with 120 unpaid on the bill, a discount of 10 and a
                        // variance of 2, the threshold is 108, so a credit of 108 or more earns
                        // the discount.
                        Decimal dDiscountExpireBalanceDue = filteredDebits.Sum(x => x.UnpaidAmount) - bill.DiscountExpireAmount - bill.BillType.DiscountPenaltyVariance;

                        if (credit.CreditAmount >= dDiscountExpireBalanceDue)
                        {
                            IOneoffCharge charge;

                            // The amount is negated so that the charge is negative. That sign is
                            // what selects the discount designator when the account transaction is
                            // added.
                            result += CreateDiscountPenaltyOneoffCharge(credit, bill.DiscountExpireAmount * -1,
                                                                            bill.BillType.DiscountPenaltyLineItemSetup.LineItemSetupKey, out charge);
                            // charge is null when the line item setup key is 1 or less. The bill
                            // then gets no discount and is not flagged.
                            if (result.IsSuccess && charge != null)
                            {
                                // This flag stops any later discount or penalty on the same bill.
                                bill.HasEarlyPayOrDeferredPenalty = true;
                                result += bill.Update();

                                if (result.IsSuccess)
                                {
                                    // The discount is posted as its own credit, so the payer's
                                    // credit is not reduced. It is spread over the bill's debits,
                                    // except those designated Disconnection, until it is used up.
                                    var discountCredit = new DiscountCredit(charge);

                                    var discountCreditDebits = filteredDebits.Where(x => x.Designator != TransactionDesignator.Disconnection);

                                    foreach (var discCreditDebit in discountCreditDebits)
                                    {
                                        if (!result.IsSuccess || discountCredit.CreditAmount <= 0) break;
                                        if (discCreditDebit.UnpaidAmount <= 0) continue;

                                        result += PostCreditToDebit(discountCredit, discCreditDebit);
                                    }

                                    if (result.IsSuccess)
                                    {
                                        charge.IsFullyPaid = true;
                                        result += charge.Update();
                                    }
                                }
                            }
                        }
                    }
                }
                //DEFERRED PENALTY Debit Amount
                else if (bill.BillType.DiscountPenaltyType.Equals(DiscountPenaltyType.DeferredPenalty))
                {
                    // A penalty applies only if the bill has no earlier discount or penalty, has a
                    // set penalty date and a positive penalty amount, and the credit is dated
                    // strictly after that date.
                    if (bill.HasEarlyPayOrDeferredPenalty == false
                        && bill.DeferredPenaltyDate != NullDefault.DateTimeDefault
                        && bill.DeferredPenaltyAmount > 0
                        && credit.CreditDate > bill.DeferredPenaltyDate)
                    {
                        decimal dBillBalanceDue = filteredDebits.Sum(x => x.UnpaidAmount);

                        // For example, with a variance of 1, an unpaid balance of 50 incurs the
                        // penalty, while an unpaid balance of exactly 1 does not.
                        if (dBillBalanceDue > bill.BillType.DiscountPenaltyVariance)
                        {
                            IOneoffCharge charge;

                            result += CreateDiscountPenaltyOneoffCharge(credit, bill.DeferredPenaltyAmount,
                                                                            bill.BillType.DiscountPenaltyLineItemSetup.LineItemSetupKey, out charge);
                            if (result.IsSuccess && charge != null)
                            {
                                bill.HasEarlyPayOrDeferredPenalty = true;
                                result += bill.Update();

                                if (result.IsSuccess)
                                {
                                    // This in-memory debit stands for the new charge and is keyed
                                    // by the charge key, so the payer's credit can pay the penalty
                                    // at once. It is not added to the caller's debit list, so
                                    // ApplyCreditToDebits never reaches it.
                                    var debitOneOffCharge = new UnbilledOneOffCharge()
                                    {
                                        DebitKey = charge.OneoffChargeKey,
                                        AccountKey = charge.Account.AccountKey,
                                        AddDateTime = ServerApplication.GetDateNow(),
                                        AllocatedAmount = charge.Amount,
                                        UnpaidAmount = charge.Amount,
                                        BillTypeKey = bill.BillType.BillTypeKey,
                                        Designator = TransactionDesignator.DisconnectionFee,
                                        IsPaid = false,
                                        BillingFamily = BillingFamily.OneOffCharge,
                                        PendingState = LineItemPendingStatus.Bill,
                                        TypeIndicator = LineItemSetupTypeIndicator.DisconnectionRelated
                                    };

                                    // The penalty is paid from the payer's credit before the
                                    // original debit is distributed, which leaves less credit for
                                    // that debit.
                                    result += PostCreditToDebit(credit, debitOneOffCharge);
                                }
                            }
                        }
                    }
                }
                else
                    discountPenaltyOmittedBillTypes.Add(bill.BillType.BillTypeKey);
            }

            return result;
        }

        /// <summary>
        /// Keys of 1 or less mean no line item is set up. In that case nothing is created, and
        /// charge stays null while the result is still success: the bill gets no discount or penalty.
        /// </summary>
        private static Result CreateDiscountPenaltyOneoffCharge(IBillingCredit credit, decimal p_dDiscountPenaltyAmount, int p_nDiscountPenaltyLineItemSetupKey, out IOneoffCharge charge)
        {
            Result result = Result.Success;
            charge = null;

            // A setup key of 1 or less skips every step. charge stays null while the result stays
            // success.
            if (p_nDiscountPenaltyLineItemSetupKey > 1)
            {
                if (result.IsSuccess)
                    result += AddDiscountPenaltyOneOffCharge(credit, p_dDiscountPenaltyAmount, p_nDiscountPenaltyLineItemSetupKey, out charge);

                // charge is assigned before charge.Add runs, so it is non-null here whenever the
                // add succeeded.
                if (result.IsSuccess)
                    result += AddDiscountPenaltyOneoffChargeAccountTransaction(credit, p_dDiscountPenaltyAmount, charge.OneoffChargeKey);

                if (result.IsSuccess)
                    result += AddEarlyPaymentDiscountOneOffChargeAccountActivity(credit, charge.OneoffChargeKey, p_nDiscountPenaltyLineItemSetupKey);
            }

            return result;
        }

        private static Result AddDiscountPenaltyOneOffCharge(IBillingCredit credit, decimal p_dDiscountPenaltyAmount, int p_nDiscountPenaltyLineItemSetupKey, out IOneoffCharge charge)
        {
            charge = ServerApplication.NewComponent<IOneoffCharge>();

            charge.Account = credit.Account;
            charge.Amount = p_dDiscountPenaltyAmount;
            charge.ChargedBy = credit.User.Employee;
            charge.ChargedDateTime = credit.CreditDate;
            charge.IsFullyPaid = false;
            charge.LineItemSetup.LineItemSetupKey = p_nDiscountPenaltyLineItemSetupKey;

            return charge.Add();
        }

        private static Result AddDiscountPenaltyOneoffChargeAccountTransaction(IBillingCredit credit, decimal p_dDiscountPenaltyAmount, int p_nDiscountPenaltyOneoffChargeKey)
        {
            //Add AccountTransaction
            IAccountTransaction transaction = ServerApplication.NewComponent<IAccountTransaction>();
            transaction.Account = credit.Account;
            transaction.OneoffCharge.OneoffChargeKey = p_nDiscountPenaltyOneoffChargeKey;
            transaction.Amount = p_dDiscountPenaltyAmount;

            // The sign picks the designator: a negative amount is recorded as an early payment
            // discount, anything else as a disconnection fee charge. Both callers pass nonzero
            // amounts, because each requires a positive discount or penalty amount first.
            if (p_dDiscountPenaltyAmount < 0)
            {
                transaction.TransactionDesignator = TransactionDesignator.EarlyPaymentDiscount;
                transaction.TransactionType = TransactionType.Discount;
            }
            else
            {
                transaction.TransactionDesignator = TransactionDesignator.DisconnectionFee;
                transaction.TransactionType = TransactionType.Charge;
            }

            transaction.TransactionBy = credit.User.Employee;
            transaction.TransactionDateTime = ServerApplication.GetDateNow();

            return transaction.Add();
        }

        private static Result AddEarlyPaymentDiscountOneOffChargeAccountActivity(IBillingCredit credit, int p_nEarlyPaymentDiscountOneoffChargeKey, int p_nEarlyPaymentDiscountLineItemSetupKey)
        {
            Result result = Result.Success;
            
            // The setup key already exceeds 1 when called from CreateDiscountPenaltyOneoffCharge.
            // This check therefore mainly rejects a charge key of 1 or less that Add left behind,
            // and reports it as an error Result.
            if (p_nEarlyPaymentDiscountOneoffChargeKey > 1 &&
                p_nEarlyPaymentDiscountLineItemSetupKey > 1)
            {
                IAccountActivity activity = ServerApplication.NewComponent<IAccountActivity>();
                activity.Account = credit.Account;
                activity.OneoffCharge.OneoffChargeKey = p_nEarlyPaymentDiscountOneoffChargeKey;
                activity.LineItemSetup.LineItemSetupKey = p_nEarlyPaymentDiscountLineItemSetupKey;
                result += activity.Add();
            }
            else
                result += new Result(typeof(PaymentService), 6687991, ResultSeverity.Error, "Both Ealy Payment Discount Oneoff Charge (" + Converter.CastToString(p_nEarlyPaymentDiscountOneoffChargeKey) + ") and LineItemSetup (" + Converter.CastToString(p_nEarlyPaymentDiscountLineItemSetupKey) +
                                            ") keys should exists to add an AccountActivity record in AddEarlyPaymentDiscountOneOffChargeAccountActivity().");

            return result;
        }

        /// <summary>
        /// These are the same payment steps as in ApplyCreditToDebit, without the discount and
        /// penalty step, so posting a discount or penalty never starts another evaluation. Here a
        /// failed eligibility call also blocks payment.
        /// </summary>
        private static Result PostCreditToDebit(IBillingCredit credit, IBillingDebit unpaidDebit)
        {
            Result result = Result.Success;

            bool canCreditBeAppliedToThisLineItem = false;
            result += credit.CanCreditBeAppliedToThisLineItem(unpaidDebit, out canCreditBeAppliedToThisLineItem);

            if (canCreditBeAppliedToThisLineItem && result.IsSuccess)
            {
                var distribution = DistributionService.Distribute(credit, unpaidDebit);

                if (distribution != null && distribution.Amount > 0)
                {
                    unpaidDebit.UnpaidAmount -= distribution.Amount;
                    credit.CreditAmount -= distribution.Amount;

                    if (result.IsSuccess)
                        result += unpaidDebit.PayDebit(credit, distribution.Amount);

                    if (result.IsSuccess && credit is PaymentCredit)
                        result += ValidateAndAddPaymentArrangementTransaction(distribution);

                    if (result.IsSuccess)
                        result += unpaidDebit.EvaluatePaidStatus();
                }
            }

            return result;
        }

        /// <summary>
        /// Checks the Account to see if it is arranged, and if it is, validates the BillTypes
        /// and then adds a payment arrangement transaction.
        /// </summary>
        /// <param name="distribution">Distribution of credit.</param>
        /// <returns></returns>
        private static Result ValidateAndAddPaymentArrangementTransaction(IDistribution distribution)
        {
            Result result = Result.Success;
            var credit = (IBillingCredit)distribution.Credit;
            // Only accounts flagged as arranged are considered. A loaded arrangement with a key of
            // 1 or less counts as none, and no transaction is added.
            if (credit.Account.IsArranged)
            {
                var debit = (IBillingDebit)distribution.Debit;
                var arrangement = ServerApplication.NewComponent<IPaymentArrangement>();
                result += arrangement.LoadActivePaymentArrangement(credit.Account.AccountKey, debit.BillTypeKey, ServerApplication.GetDateToday());

                if (result.IsSuccess && arrangement.PaymentArrangementKey > 1)
                {
                    var trans = ServerApplication.NewComponent<IArrangementTransaction>();
                    // The distributed amount is negated, so a payment of 60 is recorded as -60
                    // against the arrangement, dated with the credit date.
                    result += trans.AddPaymentArrangementTransaction(credit.Account.AccountKey, credit.CreditKey, debit.BillKey,
                                                                     arrangement.PaymentArrangementKey, (distribution.Amount * -1),
                                                                     credit.User.Employee.EmployeeID, credit.CreditDate);
                }
            }
            return result;
        }
    }
}
