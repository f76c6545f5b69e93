using System;
using System.Data;
using System.Globalization;
using Welririx.Core;
using Welririx.Core.AccessControl;
using Welririx.Core.Configuration;
using Welririx.Core.Data;
using Welririx.Core.Data.Provider;
using Welririx.Core.Security;
using Welririx.Resources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welririx.Billing.Tests
{
    /// <summary>
    /// Starts the server application as the test user on the database that WELRIRIX_DB names,
    /// with the culture given.
    /// </summary>
    public static class TestDatabase
    {
        private static PgSqlProvider _provider;

        public static IAccessUser Start(string culture = "en-US")
        {
            if (_provider == null)
            {
                var connectionString = Environment.GetEnvironmentVariable("WELRIRIX_DB");
                if (string.IsNullOrEmpty(connectionString)) throw new InvalidOperationException("WELRIRIX_DB is not set");
                _provider = new PgSqlProvider(connectionString);
            }
            var user = new AccessUser(new Employee { EmployeeID = "TESTER" }, _provider);
            ServerApplication.Start(new SysConfig { Culture = new CultureInfo(culture), LogDestinationFile = "logs/Welririx.log" }, user);
            return user;
        }

        /// <summary>Runs SQL the test seeds with; values go in as @p0, @p1, ...</summary>
        public static object Scalar(string sql, params object[] values)
        {
            var parameters = new DBParameterCollection();
            for (int i = 0; i < values.Length; i++) parameters.Add(new DBParameter("@p" + i, values[i], DbType.Object));
            object value;
            (UserSecurityService.CurrentUser ?? Start()).UsersDefaultProvider.ExecuteScalar(sql, parameters, out value).Assert();
            return value;
        }
    }
}
