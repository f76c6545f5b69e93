/*
 * Account members the billing components rely on; transactions, one-off charges and payments all
 * refer to accounts through this contract.
 */
using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A customer account.
    /// </summary>
    public interface IAccount : IComponent
    {
        int AccountKey { get; set; }
        string Number { get; }
        bool IsArranged { get; }
        Result VerifyFullyPaidStatusOnDepositDebt();
    }
}
