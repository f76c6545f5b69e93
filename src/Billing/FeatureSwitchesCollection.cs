using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// The billing feature switches; a switch is on when its row in Billing.FeatureSwitch has
    /// ActiveFlag 'Y'. The rows are read once, on the first question.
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
}
