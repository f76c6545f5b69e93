namespace Welririx.Billing
{
    public interface IFeatureSwitchesCollection
    {
        bool IsActivated(BillingFeatureSwitches featureSwitch);
    }
}
