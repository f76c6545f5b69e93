using System;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A bill, one row of Billing.Bill, with its early-payment discount or deferred penalty.
    /// </summary>
    public class Bill : Component, IBill
    {
        public Bill() : base("Billing.Bill", "BillKey") { }

        public int BillKey { get { return Get<int>("BillKey"); } set { this["BillKey"] = value; } }
        public IBillType BillType { get { return Ref<IBillType>("BillTypeKey"); } }

        /// <summary>
        /// The bill has had its discount or penalty (DiscPenFlag), so it gets no second one.
        /// </summary>
        public bool HasEarlyPayOrDeferredPenalty { get { return GetFlag("DiscPenFlag"); } set { SetFlag("DiscPenFlag", value); } }

        /// <summary>
        /// The discount granted for a payment made on or before DiscountExpireDate.
        /// </summary>
        public decimal DiscountExpireAmount { get { return Get<decimal>("DiscExpAmt"); } }
        public DateTime DiscountExpireDate { get { return Get<DateTime>("DiscExpDate"); } }

        /// <summary>
        /// The penalty charged for a payment made after DeferredPenaltyDate.
        /// </summary>
        public decimal DeferredPenaltyAmount { get { return Get<decimal>("DefPenAmt"); } }
        public DateTime DeferredPenaltyDate { get { return Get<DateTime>("DefPenDate"); } }
    }
}
