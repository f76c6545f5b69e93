using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A payment arrangement of an account for a bill type.
    /// </summary>
    public interface IPaymentArrangement : IComponent
    {
        int PaymentArrangementKey { get; }
        Result LoadActivePaymentArrangement(int accountKey, int billTypeKey, DateTime asOfDate);
    }
}
