using System;
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.CDR
{
    /// <summary>
    /// An application fee, one row of CDR.ApFee. Account transactions point at it through
    /// AppFeeKey. Its amounts, paid status and workflow are the fees issue's; not yet written.
    /// </summary>
    public class Fee : Component, IFee
    {
        public Fee() : base("CDR.ApFee", "ApFeeKey") { }

        public int ApplicationFeeKey { get { return Get<int>("ApFeeKey"); } set { this["ApFeeKey"] = value; } }

        public long LineItemKey { get { throw new NotImplementedException(); } }
        public decimal TotalAmount { get { throw new NotImplementedException(); } }
        public IFeeApplication Application { get { throw new NotImplementedException(); } }
        public Result SetPaidStatusFlag(FeeStatus status, double amount) { throw new NotImplementedException(); }
        public Result GetCDRApplicationFeePayOffAmount(ref double amount) { throw new NotImplementedException(); }
        public Result GetCDRInitialDepositPayOffAmount(ref double amount) { throw new NotImplementedException(); }
    }
}
