using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IBill : IComponent
    {
        int BillKey { get; set; }
        IBillType BillType { get; }
        bool HasEarlyPayOrDeferredPenalty { get; set; }
        decimal DiscountExpireAmount { get; }
        DateTime DiscountExpireDate { get; }
        decimal DeferredPenaltyAmount { get; }
        DateTime DeferredPenaltyDate { get; }
    }
}
