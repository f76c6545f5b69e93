using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing.Debits
{
    /// <summary>
    /// Abstract class for the creation of a Unbilled debit, ie. not yet billed charges.
    /// 
    ///  Logic:
    /// Determine the unpaid amount of this unbilled debit. Create the credit debit instance 
    /// and pass this unpaid amount and unbilled debit reference to the Pay routine on the credit.
    /// 
    /// If a debit has been created on the account then during the Pay we
    /// deal with a real LineItem. In this case we will be dealing with the
    /// lineitem at hand and use the linepayment methods for payment. If
    /// we are applying payment to a payment the logic for the payment
    /// should determine what to was already done previously to the lineitem
    /// to pay it off.
    /// </summary>
    public abstract class UnbilledDebit : BillingDebit
    {
    }
}
