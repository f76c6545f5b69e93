using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IArrangementTransaction : IComponent
    {
        Result AddPaymentArrangementTransaction(int accountKey, int paymentKey, int billKey, int paymentArrangementKey, decimal amount, string employeeId, DateTime transactionDate);
    }
}
