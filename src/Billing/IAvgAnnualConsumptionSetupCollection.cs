using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IAvgAnnualConsumptionSetupCollection : IComponentCollection
    {
        Result Load();
    }
}
