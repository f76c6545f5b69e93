namespace Welririx.Billing
{
    /// <summary>
    /// The billing feature switches and whether each is on.
    /// </summary>
    public interface IFeatureSwitchesCollection
    {
        bool IsActivated(BillingFeatureSwitches featureSwitch);
    }
}
