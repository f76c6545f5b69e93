using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IBillType : IComponent
    {
        int BillTypeKey { get; set; }
        PaymentApplicationRule PaymentApplicationRule { get; }
        DiscountPenaltyType DiscountPenaltyType { get; }
        decimal DiscountPenaltyVariance { get; }
        ILineItemSetup DiscountPenaltyLineItemSetup { get; }
    }
}
