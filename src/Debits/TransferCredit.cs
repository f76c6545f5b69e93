using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Resources;
using System;

namespace Welririx.Billing.Debits
{
    /// <summary>
    /// A transfer must run Transfer() before it is applied, because Account, CreditAmount and the
    /// destination transaction are only set there.
    /// </summary>
    public class TransferCredit : BillingCredit
    {
        private decimal _crTransferAmount = NullDefault.DecimalDefault;
        private long _sourceCreditTranNo = NullDefault.LongDefault;
        private int _destinationAccountKey = NullDefault.IntDefault;
        private int _adjustmentLineItemSetupKey = NullDefault.IntDefault;
        private int _destinationBillTypeKey = NullDefault.IntDefault;
        private String _sourceAccountNo = NullDefault.StringDefault;
        private TransactionType _transactionType;

        private IAccountTransaction _OriginatingCreditTransaction { get; set; }
        private IAccountTransaction _OriginatingDebitTransaction { get; set; }
        private IAccountTransaction _DestinationCreditTransaction { get; set; }

        /// <summary>
        /// Target is the transfer to account.
        /// </summary>
        public IAccountTransaction DestinationCreditTransaction
        {
            get 
            {
                return _DestinationCreditTransaction;
            }
        }

        /// <summary>
        /// Source is the transfer from account.
        /// </summary>
        public IAccountTransaction SourceCreditTransaction
        {
            get
            {
                return _OriginatingCreditTransaction;
            }
        }

        /// <summary>
        /// The amount of the transfer. 
        /// </summary>
        public decimal TransferCrAmount
        {
            get
            {
                return _crTransferAmount;
            }
        }
        #region ctor & Constructors

        /// <summary>
        /// Constructor for the Transfer Credit liability.
        /// </summary>
        /// <param name="crTransferAmount">Transfer amount.</param>
        /// <param name="sourceCreditTranNo">Source credit transaction.</param>
        /// <param name="transactionType">Credit transaction type for the transfer.</param>
        /// <param name="destinationAccountKey">Destination account for the debit.</param>
        /// <param name="adjustmentLineItemSetupKey">Adjustment LineItem setup key to use in the transfer.</param>
        /// <param name="destinationBillTypeKey">Bill type key for the debit on destination.</param>
        /// <param name="sourceAccountNumber">Source account number.</param>
        public TransferCredit(decimal crTransferAmount,
                                long sourceCreditTranNo,
                                TransactionType transactionType,
                                int destinationAccountKey,
                                int adjustmentLineItemSetupKey,
                                int destinationBillTypeKey,
                                String sourceAccountNumber)
            : base()
        {
            // The fields start out as the NullDefault values; the constructor sets them and only
            // Transfer() stores anything.
            _crTransferAmount = crTransferAmount;
            _sourceCreditTranNo = sourceCreditTranNo;
            _transactionType = transactionType;
            _destinationAccountKey = destinationAccountKey;
            _adjustmentLineItemSetupKey = adjustmentLineItemSetupKey;
            _destinationBillTypeKey = destinationBillTypeKey;
            _sourceAccountNo = sourceAccountNumber;
        }
        #endregion

        /// <summary>
        /// This code represents the 'TransferCredit' algorithm in
        /// the input document.
        /// </summary>
        /// <returns></returns>
        public Result Transfer()
        {
            Result result = Result.Success;

            try
            {
                // Setting the destination account key to the default will not check the account key filter.

                // Load related credit transaction.
                _OriginatingDebitTransaction = RecordTransferTransaction(_crTransferAmount,
                                           _sourceCreditTranNo,
                                           _transactionType,
                                           NullDefault.IntDefault,
                                           true);

                //Need to write a adjustment transaction in col10_account_transaction
                _DestinationCreditTransaction = RecordAdjustmentTransaction(-_crTransferAmount,
                                                                  _OriginatingDebitTransaction.TransactionNumber,
                                                                  _destinationAccountKey);


                // A transaction number of 1 or less is taken to mean the row was not recorded.
                if (_OriginatingDebitTransaction.TransactionNumber <= 1)
                {
                    // The same code and message are used for both failures, so the text cannot
                    // tell which side failed.
                    result = result + new Result(this, 2518968L, ResultSeverity.Error,
                                                    "Error recording debit transaction on source account during transfer.");
                }
                //if credit transaction fail
                else if (_DestinationCreditTransaction.TransactionNumber <= 1)
                {
                    result = result + new Result(this, 2518968L, ResultSeverity.Error,
                                                    "Error recording debit transaction on source account during transfer.");
                }
                else
                {
                    // Set parent class properties
                    Account = DestinationCreditTransaction.Account;
                    CreditAmount = _crTransferAmount;
                }
            }
            catch (Exception ex)
            {
                // RecordTransferTransaction and RecordAdjustmentTransaction throw ResultException
                // when they fail, so that failure is turned into an error result here.
                result = result + new Result(this, 2518968L, ResultSeverity.Error, ex);
            }

            return result;
        }

        /// <summary>
        /// A transfer can only be applied to the debit in which it was created for. To
        /// be more specific, if the transfer is on specific LineItem, and the original
        /// transfer credit transaction was for that LineItem, then it can be applied to that
        /// LineItem. Now it is up to the upstream apply logic to disregard the applicable
        /// LineItem (as generated above) when it evaluates if the debit is applicable to
        /// this credit;the credit itself has no way of knowing this information.
        /// 
        /// Transfers can always be applied to debits, for they will always be more oldest
        /// in nature than the debit in which the credit will be applied to.
        /// </summary>
        /// <param name="debit"></param>
        /// <param name="canBeAppliedToThisLineItem"></param>
        /// <returns></returns>
        public override Result CanCreditBeAppliedToThisLineItem(IBillingDebit debit, out bool canBeAppliedToThisLineItem)
        {
            // Every line item is accepted here; choosing which line item a transfer may pay is
            // left to the calling apply logic.
            Result result = Result.Success;
            canBeAppliedToThisLineItem = true;
            return result;
        }

        public override void SetCreditInformation( IBillingTransaction paymentTransaction )
        {
            // This reads DestinationCreditTransaction, which is null until Transfer() has run.
            paymentTransaction.IsInternal = false;
            paymentTransaction.Payment.PaymentKey = DestinationCreditTransaction.Payment.PaymentKey;
        }

        /// <summary>
        /// Create a transaction to deal with the pending situation.
        /// </summary>
        /// <returns></returns>
        public override IBillingTransaction CreateApplyTransaction()
        {
            // The apply row copies the destination adjustment transaction, then points back to it
            // and takes the account and credit amount of this transfer.
            IAccountTransaction applyTransaction = ServerApplication.NewComponent<IAccountTransaction>();
            applyTransaction.CopyFrom(this.DestinationCreditTransaction);
            applyTransaction.ReferenceTransaction.TransactionNumber = this.DestinationCreditTransaction.TransactionNumber;
            applyTransaction.Account.AccountKey = this.Account.AccountKey;
            applyTransaction.Amount = this.CreditAmount;
            applyTransaction.TransactionBy.EmployeeID = this.User.Employee.EmployeeID;
            applyTransaction.TransactionDateTime = ServerApplication.GetDateNow();
            applyTransaction.TransactionType = TransactionType.Payment;
            applyTransaction.IsInternal = false;

            return applyTransaction;
        }

        /// <summary>
        /// Create a Credit Transaction on a ReferenceTransactionNumber
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="refTranNo"></param>
        /// <param name="transactionType"></param>
        /// <param name="accountKey"></param>
        /// <param name="originalCreditTransaction">If set to true then new credit transaction is assigned to OriginatingCreditTransaction.</param>
        /// <returns></returns>
        public IAccountTransaction RecordTransferTransaction(decimal amount, long refTranNo, TransactionType transactionType, int accountKey, bool originalCreditTransaction)
        {
            // With originalCreditTransaction true, the loaded reference transaction is kept as the
            // source credit transaction.
            Result result = Result.Success;
            IAccountTransaction newAccountTransaction = (IAccountTransaction)ServerApplication.NewComponent(typeof(IAccountTransaction));
            IAccountTransaction refTran = (IAccountTransaction)ServerApplication.NewComponent(typeof(IAccountTransaction));

            if (refTran != null && newAccountTransaction != null)
            {
                // The new row is copied from the referenced transaction, then its reference,
                // amount, user, time and type are overwritten.
                refTran.TransactionNumber = refTranNo;
                result = result + refTran.LoadByKey();
                if (result.IsSuccess && !result.IsNoDataFound)
                {
                    if(originalCreditTransaction)
                    {
                        _OriginatingCreditTransaction = refTran;
                    }
                    result = result + newAccountTransaction.CopyFrom(refTran);
                    newAccountTransaction.ReferenceTransaction.TransactionNumber = refTranNo;
                    newAccountTransaction.Amount = amount;
                    newAccountTransaction.TransactionBy.EmployeeID = this.User.Employee.EmployeeID;
                    newAccountTransaction.TransactionDateTime = ServerApplication.GetDateNow();
                    newAccountTransaction.TransactionType = transactionType;
                    newAccountTransaction.IsInternal = false;

                    // Make this 'really' new transaction.
                    newAccountTransaction.AddedDateTime = ServerApplication.GetDateNow();
                    // An account key at or below the default leaves the account copied from the
                    // reference transaction; Transfer() passes the default so the row stays on the
                    // source account.
                    if (accountKey > NullDefault.IntDefault)
                        newAccountTransaction.Account.AccountKey = accountKey;

                    result = result + newAccountTransaction.Add();
                }
                else if (result.IsNoDataFound)
                {
                    result = result + new Result(this, 2518995L, ResultSeverity.Error,
                                    "AccountTransaction (Parent) component is NULL in CreateCreditTransferFromTransaction().");
                }
            }
            else
            {
                // This message names a missing transaction, but it is raised when a component
                // could not be created.
                result = result + new Result(this, 2518995L, ResultSeverity.Error, "No account transaction found for the transaction number " + refTranNo + " .");
            }

            if (! result.IsSuccess)
            {
                // Any failure, including a not found reference, throws instead of returning, so
                // callers must catch ResultException.
                throw new ResultException(" Error on RecordTransferTransaction in TransferCredit.", result);
            }
            return newAccountTransaction;
        }

        /// <summary>
        /// Create Adjustment transaction from a ReferenceTransaction.  
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="refTranNo"></param>
        /// <param name="accountKey"></param>
        /// <returns></returns>
        public IAccountTransaction RecordAdjustmentTransaction(decimal amount, long refTranNo, int accountKey)
        {
            // The adjustment header is added first because the transaction row needs its new
            // AdjustmentKey.
            Result result = Result.Success;
            IAccountTransaction newAccountTransaction = (IAccountTransaction)ServerApplication.NewComponent(typeof(IAccountTransaction));
            IAccountTransaction refTran = (IAccountTransaction)ServerApplication.NewComponent(typeof(IAccountTransaction));
            IAdjustment newAdjustment = (IAdjustment)ServerApplication.NewComponent(typeof(IAdjustment));

            if (newAdjustment != null && newAccountTransaction != null && refTran != null)
            {
                refTran.TransactionNumber = refTranNo;
                result = result + refTran.LoadByKey();
                if (result.IsSuccess && !result.IsNoDataFound)
                {
                    newAdjustment.Account.AccountKey = accountKey;
                    newAdjustment.AdjustmentTypeSetup.LineItemSetupKey = _adjustmentLineItemSetupKey;
                    newAdjustment.TransactionDesignator = TransactionDesignator.LineAdjustment;
                    newAdjustment.AdjustedBy.EmployeeID = this.User.Employee.EmployeeID;
                    newAdjustment.AdjustmentDateTime = ServerApplication.GetDateNow();
                    newAdjustment.BillType.BillTypeKey = _destinationBillTypeKey;
                    // Transfer passes the negated transfer amount, so a 25.00 transfer records a
                    // -25.00 adjustment on the destination account.
                    newAdjustment.Amount = amount;

                    newAdjustment.Status = ApprovalStatus.AutoApproved;
                    // Whether the adjustment is property based is copied from the referenced
                    // transaction's adjustment.
                    newAdjustment.IsPropertyBased = refTran.Adjustment.IsPropertyBased;

                    // "C" formats the amount as currency in the current culture.
                    newAdjustment.Comments.Text = amount.ToString("C") + " transferred credit from Account #" + _sourceAccountNo;

                    //Add the adjustment Header
                    result = result + newAdjustment.Add(false,refTranNo);

                    //if adjustment header added sucessfully
                    if (result.IsSuccess)
                    {
                        //Create the transaction
                        newAccountTransaction.Account.AccountKey = accountKey;
                        newAccountTransaction.Adjustment.AdjustmentKey = newAdjustment.AdjustmentKey;
                        newAccountTransaction.Amount = amount;
                        newAccountTransaction.TransactionBy.EmployeeID = this.User.Employee.EmployeeID;
                        newAccountTransaction.TransactionDateTime = ServerApplication.GetDateNow();
                        newAccountTransaction.TransactionDesignator = TransactionDesignator.LineAdjustment;
                        newAccountTransaction.TransactionType = TransactionType.AccountAdjustment;
                        newAccountTransaction.ReferenceTransaction.TransactionNumber = refTranNo;
                        newAccountTransaction.IsInternal = false; // Must be set to false to pass validation.

                        result = result + newAccountTransaction.Add();
                    }
                }
                else if (result.IsNoDataFound)
                {
                    result = result + new Result(this, 2518995L, ResultSeverity.Error,
                                    "Reference transaction #" + Converter.CastToString(refTranNo) + " cannot be found in AccountTransaction().");
                }
            }
            else
            {
                result = result + new Result(this, 2518995L, ResultSeverity.Error,
                                    "Adjustment/AccountTransaction component is null in RecordAdjustmentTransaction.");
            }

            if (! result.IsSuccess)
            {
                // The message names RecordTransferTransaction even though it comes from this
                // method.
                throw new ResultException(" Error on RecordTransferTransaction in TransferCredit.", result);
            }
            return newAccountTransaction;
        }
    }
}
