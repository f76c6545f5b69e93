using System;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A payment received for an account.
    /// </summary>
    public interface IPayment : IComponent
    {
        int PaymentKey { get; set; }
        decimal Amount { get; }
        IAccount Account { get; }
        DateTime ReceivedDateTime { get; }
        string Method { get; }
        PaymentPendingState PendType { get; }
    }
}
