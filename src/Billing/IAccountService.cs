using Welririx.Core.Business;

namespace Welririx.Billing
{
    /// <summary>
    /// A service an account takes.
    /// </summary>
    public interface IAccountService : IComponent
    {
        int AccountServiceKey { get; set; }
    }
}
