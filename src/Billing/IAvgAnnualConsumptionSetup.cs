using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IAvgAnnualConsumptionSetup : IComponent
    {
        int AvgAnnualConsumptionSetupKey { get; }
    }
}
