/*
 * Holds five settable key values exposed through IChargeKeys, with the constructor starting every
 * one at 1 rather than the int default of 0.
 */
using Welririx.Billing.Debits.Interface;

namespace Welririx.Billing.Debits
{
    public class ChargeKeys : IChargeKeys
    {
        #region Public Members

        public int FeeKey { get; set; }
        public int AdjustmentKey { get; set; }
        public int OneoffChargeKey { get; set; }
        public int DepositAdjustmentKey { get; set; }
        public int DepositChargeKey { get; set; }

        #endregion

        #region Constructors

        public ChargeKeys()
        {
            FeeKey = 1;
            AdjustmentKey = 1;
            OneoffChargeKey = 1;
            DepositAdjustmentKey = 1;
            DepositChargeKey = 1;
        }

        #endregion
    }
}
