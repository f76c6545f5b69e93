using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A bill type with its payment and discount or penalty settings.
    /// </summary>
    public interface IBillType : IComponent
    {
        int BillTypeKey { get; set; }
        PaymentApplicationRule PaymentApplicationRule { get; }
        DiscountPenaltyType DiscountPenaltyType { get; }
        decimal DiscountPenaltyVariance { get; }
        ILineItemSetup DiscountPenaltyLineItemSetup { get; }
    }
}
