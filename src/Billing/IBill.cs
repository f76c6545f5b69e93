using System;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A bill, with its discount and penalty dates and amounts.
    /// </summary>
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
