using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// All average annual consumption setups.
    /// </summary>
    public interface IAvgAnnualConsumptionSetupCollection : IComponentCollection
    {
        Result Load();
    }
}
