using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IAccount : IComponent
    {
        int AccountKey { get; set; }
        string Number { get; }
        bool IsArranged { get; }
        Result VerifyFullyPaidStatusOnDepositDebt();
    }
}
