using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// The billing feature switches; a switch is on when its row in Billing.FeatureSwitch has
    /// ActiveFlag 'Y'. The rows are read when the collection is created.
    /// </summary>
    public class FeatureSwitchesCollection : ComponentCollection<FeatureSwitch>, IFeatureSwitchesCollection
    {
        private bool _loaded;

        public bool IsActivated(BillingFeatureSwitches featureSwitch)
        {
            if (!_loaded)
            {
                LoadBySql("SELECT * FROM Billing.FeatureSwitch", null).Assert();
                _loaded = true;
            }
            foreach (var item in Items)
            {
                if (item.FeatureSwitchKey == (int)featureSwitch) return item.IsActive;
            }
            return false;
        }
    }

    /// <summary>
    /// One feature switch; its key is the BillingFeatureSwitches value.
    /// </summary>
    public class FeatureSwitch : Component
    {
        public FeatureSwitch() : base("Billing.FeatureSwitch", "FeatureSwitchKey") { }

        public int FeatureSwitchKey { get { return Get<int>("FeatureSwitchKey"); } set { this["FeatureSwitchKey"] = value; } }
        public bool IsActive { get { return GetFlag("ActiveFlag"); } set { SetFlag("ActiveFlag", value); } }
    }
}
