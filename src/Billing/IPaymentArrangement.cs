using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IPaymentArrangement : IComponent
    {
        int PaymentArrangementKey { get; }
        Result LoadActivePaymentArrangement(int accountKey, int billTypeKey, DateTime asOfDate);
    }
}
