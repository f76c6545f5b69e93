using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// An average annual consumption setup.
    /// </summary>
    public interface IAvgAnnualConsumptionSetup : IComponent
    {
        int AvgAnnualConsumptionSetupKey { get; }
    }
}
