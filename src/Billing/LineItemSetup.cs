using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// The setup of a kind of line item, one row of Billing.LineItemSetup.
    /// </summary>
    public class LineItemSetup : Component, ILineItemSetup
    {
        public LineItemSetup() : base("Billing.LineItemSetup", "LineItemSetupKey") { }

        public int LineItemSetupKey { get { return Get<int>("LineItemSetupKey"); } set { this["LineItemSetupKey"] = value; } }

        /// <summary>
        /// Deposit line items (utility deposits, their adjustments and customer deposits) keep
        /// their transactions in Billing.DepTran.
        /// </summary>
        public bool IsDeposit
        {
            get
            {
                var indicator = Get<LineItemSetupTypeIndicator>("TypeIndicator");
                return indicator == LineItemSetupTypeIndicator.UtilityDeposit
                    || indicator == LineItemSetupTypeIndicator.UtilityDepositAdjustment
                    || indicator == LineItemSetupTypeIndicator.CustomerDepositCharge;
            }
        }
    }
}
