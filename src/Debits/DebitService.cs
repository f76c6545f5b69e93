/*
 * Turns data rows into billing debit objects, then orders and filters collections of unpaid debits
 * for payment application. LoadDebits passes each row to LoadDebit, which picks a concrete debit
 * class from LineItemKey, TypeIndicator and PenaltyKey, then fills its fields through MapTo; rows
 * that map to no class are dropped. GetValue replaces null or DBNull column values with a
 * per-field default, and keys default to 1, so a key of 1 or less is handled like a missing one.
 * The filter methods return deferred Where queries, and some of them read the override callbacks
 * on PaymentService.Context when enumerated, not when called.
 */
using System;
using System.Linq;
using Welririx.Core;
using Welririx.Core.Configuration;

namespace Welririx.Billing.Debits
{
    public static class DebitService
    {
        /// <summary>
        /// Builds the list eagerly in row order and skips rows for which LoadDebit returns null, so
        /// the count can be smaller than the row count.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IBillingDebit> LoadDebits(System.Data.DataTable debitData)
        {
            System.Collections.Generic.List<IBillingDebit> debits = new System.Collections.Generic.List<IBillingDebit>();
            foreach (System.Data.DataRow d in debitData.Rows)
            {
                IBillingDebit debit = LoadDebit(d);
                if (debit != null) debits.Add(debit);
            }
            
            return debits;
        }

        public static IBillingDebit LoadDebit(System.Data.DataRow debitData)
        {
            // A null TypeIndicator becomes None. With a LineItemKey of 5, None falls to the
            // default case of ResolveBilledDebit, which still returns a debit; with no
            // LineItemKey, ResolveUnbilledDebit has no case for None and the row is skipped.
            LineItemSetupTypeIndicator typeIndicator = GetValue<LineItemSetupTypeIndicator>(debitData["TypeIndicator"], x => EnumerationUtil.GetValue<LineItemSetupTypeIndicator>(Convert.ToString(x)), LineItemSetupTypeIndicator.None);
            // A missing LineItemKey defaults to 1 and so selects the unbilled branch below; MapTo
            // later reads this column again for the LineItemKey property.
            long lineItemKey = GetValue<long>(debitData["LineItemKey"], x => System.Convert.ToInt64(x), 1);

            // ResolveUnbilledDebit returns null for indicators it does not list; such a row gives
            // no debit. A missing PenaltyKey defaults to 1, as in MapTo.
            IBillingDebit debit = lineItemKey > 1 ? ResolveBilledDebit(typeIndicator, GetValue<int>(debitData["PenaltyKey"], x => Converter.CastToInt(x), 1)) : ResolveUnbilledDebit(typeIndicator);
            
            // The parsed indicator is passed on so MapTo stores it without reading the column a
            // second time.
            if (debit != null) MapTo(debitData, typeIndicator, debit);
            return debit;
        }

        /// <summary>
        /// For a specific bill type, builds a new list in three groups: debits of that bill type in
        /// input order, then debits of other keys above 1 by ascending BillTypePayOrder (OrderBy is
        /// stable, so ties keep input order), then debits with key 1. For example, target 3 with
        /// input keys [1, 5 (order 2), 3, 4 (order 1)] gives [3, 4, 5, 1]. Only keys equal to the
        /// target, above 1, or exactly 1 land in a group.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IBillingDebit> SortUnpaidDebitsPerBillTypePayOrder(IBillType billType, System.Collections.Generic.IEnumerable<IBillingDebit> unpaidDebits)
        {
            System.Collections.Generic.List<IBillingDebit> debits = null;

            if (billType.BillTypeKey > 1)
            {
                debits = new System.Collections.Generic.List<IBillingDebit>();

                // adding the debits with the specific bill type we wish to bill for. Should be added first to the collection
                debits.AddRange(unpaidDebits.Where(x => x.BillTypeKey == billType.BillTypeKey));

                // adding the debits of all bill types with the bill type pay order (ascending)
                debits.AddRange(unpaidDebits.Where(x => x.BillTypeKey != billType.BillTypeKey && x.BillTypeKey > 1).OrderBy(x => x.BillTypePayOrder));

                // adding debits with all bill types - bill not specific
                debits.AddRange(unpaidDebits.Where(x => x.BillTypeKey == 1));
                
            }

            // A bill type key of 1 or less returns the input in its original order, also copied
            // into a list.
            return debits ?? unpaidDebits.ToList();
        }

        /// <summary>
        /// Lazily keeps a debit when the context override predicate accepts it, or otherwise when
        /// its own rule is not DoNotDistributePayment and, for a debit of another bill type under a
        /// specific bill type, the bill type's rule is neither AccountMinimumPaymentDue nor
        /// TotalPaymentDue.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IBillingDebit> FilterPaymentRulesByBillType(IBillType billType, System.Collections.Generic.IEnumerable<IBillingDebit> unpaidDebits)
        {
            return unpaidDebits.Where(x =>
                {
                    // override for bill type, charge code specific debits
                    // this should be applied to routines that clearly know the debited type e.g. late fee, late fee payment
                    if (PaymentService.Context != null && PaymentService.Context.OverridePaymentRuleFilter != null && 
                        PaymentService.Context.OverridePaymentRuleFilter(x))
                        return true;

                    // The debit's own rule is checked first; a DoNotDistributePayment debit passes
                    // only through the override.
                    bool filterDistribute = !x.PaymentApplicationRule.Equals(PaymentApplicationRule.DoNotDistributePayment);
                    
                    // Debits that match the bill type, or any debit when the bill type key is 1 or
                    // less, are judged by their own rule alone.
                    if (billType.BillTypeKey > 1 && x.BillTypeKey != billType.BillTypeKey)
                    {
                        filterDistribute = (filterDistribute) &&
                            !billType.PaymentApplicationRule.Equals(PaymentApplicationRule.AccountMinimumPaymentDue) &&
                            !billType.PaymentApplicationRule.Equals(PaymentApplicationRule.TotalPaymentDue);
                    }
                    return filterDistribute;
                }
            );
        }
        
        /// <summary>
        /// Deferred exact match on BillKey; an unmatched key yields an empty sequence.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IBillingDebit> FilterDebitsForBill(int billKey, System.Collections.Generic.IEnumerable<IBillingDebit> unpaidDebits)
        {
            return unpaidDebits.Where(x => x.BillKey == billKey);
        }

        /// <summary>
        /// Keeps every state except Not_Pending and Non_Pending, so Arranged debits pass here and
        /// also pass FilterNonPendingAndArrangedDebits.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IBillingDebit> FilterPendingDebits(System.Collections.Generic.IEnumerable<IBillingDebit> unpaidDebits)
        {
            return unpaidDebits.Where(x =>
                (x.PendingState != LineItemPendingStatus.Not_Pending)
                && (x.PendingState != LineItemPendingStatus.Non_Pending));
        }

        /// <summary>
        /// The context override can only add debits with other pending states; it cannot remove a
        /// debit whose state is already accepted.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IBillingDebit> FilterNonPendingAndArrangedDebits(System.Collections.Generic.IEnumerable<IBillingDebit> unpaidDebits)
        {
            return unpaidDebits.Where(x =>
                x.PendingState == LineItemPendingStatus.Not_Pending
                || x.PendingState == LineItemPendingStatus.Non_Pending
                || x.PendingState == LineItemPendingStatus.Arranged
                || (PaymentService.Context != null 
                    && PaymentService.Context.OverridePendingStateFilter != null 
                    && PaymentService.Context.OverridePendingStateFilter(x)
                   )
            );
        }

        /// <summary>
        /// Parses as (BillTypeKey == 1 || keys match) ? ... : false, so only deposit debits with
        /// PayDepositFirst set pass. With a bill type key of 1, every such deposit passes whatever
        /// its own bill type.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<IBillingDebit> FilterPayDepositsFirstDebits(IBillType billType, System.Collections.Generic.IEnumerable<IBillingDebit> unpaidDebits)
        {
            return unpaidDebits.Where(x => 
                    billType.BillTypeKey == 1 ||
                    x.BillTypeKey == billType.BillTypeKey ? (x.Designator == TransactionDesignator.Deposits ? x.PayDepositFirst : false) : false);
        }

        /// <summary>
        /// Reading a column name the row's table lacks makes the DataRow indexer throw, and a
        /// present but unconvertible value makes its converter fail, so callers must supply every
        /// column listed here.
        /// </summary>
        public static void MapTo(System.Data.DataRow debitData, LineItemSetupTypeIndicator indicator, IBillingDebit debit)
        {
            debit.AccountKey = GetValue<int>(debitData["AccountKey"], x => Converter.CastToInt(x), 1);
            debit.PenaltyKey = GetValue<int>(debitData["PenaltyKey"], x => Converter.CastToInt(x), 1);
            debit.DebitKey = GetValue<long>(debitData["DebitKey"], x => Converter.ConvertToInt64(x), 1L);
            debit.BillTypeKey = GetValue<int>(debitData["BillTypeKey"], x => Converter.CastToInt(x), 1);
            
            debit.TypeIndicator = indicator;
            debit.Designator = GetValue<TransactionDesignator>(debitData["DesigType"], x => EnumerationUtil.GetValue<TransactionDesignator>(Convert.ToString(x)), TransactionDesignator.MiscDesignator);
            debit.BillingFamily = GetValue<BillingFamily>(debitData["BillingFamily"], x => EnumerationUtil.GetValue<BillingFamily>(Convert.ToString(x)), BillingFamily.General);
            debit.BillKey = GetValue<int>(debitData["BillKey"], x => Converter.CastToInt(x), 1);
            debit.BillDueDate = GetValue<System.DateTime>(debitData["BillDueDate"], x => Convert.ToDateTime(x), Welririx.Core.Business.NullDefault.DateTimeDefault);
            debit.LineItemKey = GetValue<long>(debitData["LineItemKey"], x => Convert.ToInt64(x), 1L);
            // Looks up the enum by the decimal code point of the value's first character; for
            // example "A" becomes "65". An empty string makes ConvertToUtf32 throw instead of
            // taking the default.
            debit.PendingState = GetValue<LineItemPendingStatus>(debitData["LineItemPending"], x => EnumerationUtil.GetValue<LineItemPendingStatus>(System.Char.ConvertToUtf32(x.ToString(), 0).ToString()), LineItemPendingStatus.Not_Pending);
            debit.AllocatedAmount = GetValue<decimal>(debitData["AllocatedAmount"], x => Converter.ConvertToDecimal(x), 0m);
            debit.UnpaidAmount = GetValue<decimal>(debitData["UnpaidAmount"], x => Converter.ConvertToDecimal(x), 0m);
            // Only an exact "Y" gives true; "y", "N" or any other value gives false.
            debit.IsPaid = GetValue<bool>(debitData["PaidStatus"], x => x.ToString() == "Y", false);
            debit.AddDateTime = GetValue<System.DateTime>(debitData["AddDateTime"], x => Convert.ToDateTime(x), Welririx.Core.Business.NullDefault.DateTimeDefault);
            debit.PaySpecificOrder = GetValue<int>(debitData["PaySpecificOrder"], x => Converter.CastToInt(x), 0);
            debit.BillTypePayOrder = GetValue<int>(debitData["BillTypePayOrder"], x => Converter.CastToInt(x), 0);
            debit.PayOrder = GetValue<int>(debitData["PayOrder"], x => Converter.CastToInt(x), 0);
            debit.PaymentApplicationRule = GetValue<PaymentApplicationRule>(debitData["PayAppRule"], x => EnumerationUtil.GetValue<PaymentApplicationRule>(x.ToString()), PaymentApplicationRule.AnyOutstandingCharge);
            debit.PayDepositFirst = GetValue<bool>(debitData["PayDepositFirst"], x => x.ToString() == "Y", false);
        }

        /// <summary>
        /// Maps two pairs of indicators onto shared classes and returns null for any indicator not
        /// listed, which LoadDebits then leaves out.
        /// </summary>
        private static IBillingDebit ResolveUnbilledDebit(LineItemSetupTypeIndicator discriminator)
        {
            IBillingDebit debit = null;
            switch (discriminator)
            { 
                case LineItemSetupTypeIndicator.OneOffCharge:
                case LineItemSetupTypeIndicator.ChargeTransferOut:
                    debit = new UnbilledOneOffCharge();                    
                    break;

                case LineItemSetupTypeIndicator.Adjustment:
                    debit = new UnbilledAdjustment();
                    break;
                
                case LineItemSetupTypeIndicator.UtilityDeposit:
                    debit = new UnbilledDepositCharge();                    
                    break;

                case LineItemSetupTypeIndicator.UtilityDepositAdjustment:
                    debit = new UnbilledDepositAdjustment();
                    break;

                case LineItemSetupTypeIndicator.CustomerDepositCharge:
                    debit = new UnbilledCDRInitialDeposit();
                    break;

                case LineItemSetupTypeIndicator.CustomerFeeCharge:
                case LineItemSetupTypeIndicator.CustomerFeeDrawFee:
                    debit = new UnbilledCDRFee();
                    break;
            }

            return debit;
        }

        /// <summary>
        /// The default case covers every other indicator, so this never returns null; a penalty key
        /// above 1 picks BilledServiceBasedPE, otherwise BilledServiceBasedPR.
        /// </summary>
        private static IBillingDebit ResolveBilledDebit(LineItemSetupTypeIndicator discriminator, int penaltyKey)
        {
            IBillingDebit debit = null;
            switch (discriminator)
            {
                case LineItemSetupTypeIndicator.UtilityDeposit:
                case LineItemSetupTypeIndicator.UtilityDepositAdjustment:
                    debit = new BilledUtilityDeposit();
                    break;
                case LineItemSetupTypeIndicator.CustomerDepositCharge:
                    debit = new BilledCDRDeposit();
                    break;

                // both late fees and charges
                default:
                    debit = penaltyKey > 1 ? new BilledServiceBasedPE() : (IBillingDebit)new BilledServiceBasedPR();
                    break;
            }
            return debit;
        }
        
        /// <summary>
        /// The converter runs only for non-null values, and its exceptions reach the caller
        /// unchanged.
        /// </summary>
        private static T GetValue<T>(object o, System.Func<object, T> convert, T defaultValue)
        {
            if (o == System.DBNull.Value || o == null) return defaultValue;
            return convert(o);
        }
    }
}
