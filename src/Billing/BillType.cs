using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A bill type, one row of Billing.BillType: how payments are distributed and which discount
    /// or penalty its bills carry.
    /// </summary>
    public class BillType : Component, IBillType
    {
        public BillType() : base("Billing.BillType", "BillTypeKey") { }

        public int BillTypeKey { get { return Get<int>("BillTypeKey"); } set { this["BillTypeKey"] = value; } }
        public PaymentApplicationRule PaymentApplicationRule { get { return Get<PaymentApplicationRule>("PayAppRule"); } }
        public DiscountPenaltyType DiscountPenaltyType { get { return Get<DiscountPenaltyType>("DiscPenType"); } }

        /// <summary>
        /// The tolerance on the balance due when a discount or penalty is decided.
        /// </summary>
        public decimal DiscountPenaltyVariance { get { return Get<decimal>("DiscPenVariance"); } }

        /// <summary>
        /// The line item setup the discount or penalty one-off charge is made with.
        /// </summary>
        public ILineItemSetup DiscountPenaltyLineItemSetup { get { return Ref<ILineItemSetup>("DiscPenLineItemSetupKey"); } }
    }
}
