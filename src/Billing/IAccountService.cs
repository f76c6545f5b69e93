using Welririx.Core;
using Welririx.Core.Business;

namespace Welririx.Billing
{
    public interface IAccountService : IComponent
    {
        int AccountServiceKey { get; set; }
    }
}
