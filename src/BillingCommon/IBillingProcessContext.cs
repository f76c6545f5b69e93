/*
 * Adds to the general process context the billing source's type and integer key.
 */
using Welririx.Core;

namespace Welririx.Billing.BillingCommon
{
    public interface IBillingProcessContext : IProcessContext
    {
        BillingSourceType SourceType { get; }
        int SourceKey { get; }
    }
}
