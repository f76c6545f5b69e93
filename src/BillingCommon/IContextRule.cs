/*
 * A rule is run against an untyped context object and returns a Core.Result.
 */
namespace Welririx.Billing.BillingCommon
{
    public interface IContextRule
    {
        Core.Result Run(object context);
    }
}
