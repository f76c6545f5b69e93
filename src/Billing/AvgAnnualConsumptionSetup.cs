using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// The setup of the average annual consumption, one row of Billing.AvgAnnualConsumptionSetup.
    /// </summary>
    public class AvgAnnualConsumptionSetup : Component, IAvgAnnualConsumptionSetup
    {
        public AvgAnnualConsumptionSetup() : base("Billing.AvgAnnualConsumptionSetup", "AvgAnnualConsumptionSetupKey") { }

        public int AvgAnnualConsumptionSetupKey { get { return Get<int>("AvgAnnualConsumptionSetupKey"); } }

        /// <summary>
        /// Takes the whole record, its key included: the setup is copied from the collection to
        /// stand for that record.
        /// </summary>
        public override Result CopyFrom(IComponent source)
        {
            Result result = Result.Success;
            result += base.CopyFrom(source);
            this["AvgAnnualConsumptionSetupKey"] = source.PrimaryKey;
            return result;
        }
    }
}
