using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// One feature switch, one row of Billing.FeatureSwitch; its key is the BillingFeatureSwitches
    /// value.
    /// </summary>
    public class FeatureSwitch : Component
    {
        public FeatureSwitch() : base("Billing.FeatureSwitch", "FeatureSwitchKey") { }

        public int FeatureSwitchKey { get { return Get<int>("FeatureSwitchKey"); } }
        public bool IsActive { get { return GetFlag("ActiveFlag"); } }
    }
}
