using System;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A payment received for an account, one row of Billing.Payment (key PayKey).
    /// </summary>
    public class Payment : Component, IPayment
    {
        public Payment() : base("Billing.Payment", "PayKey") { }

        public int PaymentKey { get { return Get<int>("PayKey"); } set { this["PayKey"] = value; } }
        public decimal Amount { get { return Get<decimal>("Amount"); } }
        public IAccount Account { get { return Ref<IAccount>("AccountKey"); } }
        public DateTime ReceivedDateTime { get { return Get<DateTime>("ReceivedDttm"); } }

        /// <summary>
        /// How it was paid, e.g. Cash (cash rounding applies to cash only).
        /// </summary>
        public string Method { get { return Get<string>("Method"); } }
        public PaymentPendingState PendType { get { return Get<PaymentPendingState>("PendType"); } }
    }
}
