using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// Every average annual consumption setup record, in key order.
    /// </summary>
    public class AvgAnnualConsumptionSetupCollection : ComponentCollection<AvgAnnualConsumptionSetup>, IAvgAnnualConsumptionSetupCollection
    {
        public Result Load()
        {
            return LoadBySql("SELECT * FROM Billing.AvgAnnualConsumptionSetup ORDER BY AvgAnnualConsumptionSetupKey", null);
        }
    }
}
