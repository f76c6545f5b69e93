using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A payment recorded against a payment arrangement.
    /// </summary>
    public interface IArrangementTransaction : IComponent
    {
        Result AddPaymentArrangementTransaction(int accountKey, int paymentKey, int billKey, int paymentArrangementKey, decimal amount, string employeeId, DateTime transactionDate);
    }
}
