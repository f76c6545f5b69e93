// Stand-in for the Welririx.Core framework (not the real one): the user the code runs as.
using Welririx.Core.Data.Provider;
using Welririx.Resources;

namespace Welririx.Core.AccessControl
{
    public interface IAccessUser
    {
        IDBProvider GetProvider();
        IDBProvider UsersDefaultProvider { get; }
        IEmployee Employee { get; }
        bool HasPurchasedServerLicense(string licenseName);
    }

    /// <summary>An employee with one database provider. No licence server stands behind it, so no
    /// server licence counts as purchased.</summary>
    public class AccessUser : IAccessUser
    {
        private readonly IDBProvider _provider;

        public AccessUser(IEmployee employee, IDBProvider provider)
        {
            Employee = employee;
            _provider = provider;
        }

        public IEmployee Employee { get; private set; }
        public IDBProvider UsersDefaultProvider { get { return _provider; } }
        public IDBProvider GetProvider() { return _provider; }
        public bool HasPurchasedServerLicense(string licenseName) { return false; }
    }
}

namespace Welririx.Resources
{
    /// <summary>The employee a user signs in as.</summary>
    public interface IEmployee
    {
        string EmployeeID { get; set; }
    }
}

namespace Welririx.Core.Security
{
    using Welririx.Core.AccessControl;

    public static class UserSecurityService
    {
        public static IAccessUser CurrentUser { get; set; }
        public static bool IsCurrentUserAvailable { get { return CurrentUser != null; } }
    }
}
