using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Welririx.Billing.BillingCommon;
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

    /// <summary>Seeding and reading helpers of the database tests.</summary>
    internal static class Db
    {
        /// <summary>Inserts one row and returns the key the database gave it.</summary>
        public static int Insert(string table, string key, string columns, params object[] values)
        {
            var names = string.Join(", ", values.Select((v, i) => "@p" + i));
            return Key("INSERT INTO " + table + " (" + columns + ") VALUES (" + names + ") RETURNING " + key, values);
        }

        /// <summary>The number a statement returns: the key of a row it inserted, a count or a code.</summary>
        public static int Key(string sql, params object[] values)
        {
            return Convert.ToInt32(TestDatabase.Scalar(sql, values));
        }

        /// <summary>The value a query returns, as text.</summary>
        public static string Value(string sql, params object[] values)
        {
            return Convert.ToString(TestDatabase.Scalar(sql, values));
        }

        /// <summary>The rows of a query run through DatabaseOperations; values go in by name.</summary>
        public static DataTable Select(string sql, params object[] namesAndValues)
        {
            var parameters = new DBParameterCollection();
            for (int i = 0; i < namesAndValues.Length; i += 2) parameters.Add(new DBParameter((string)namesAndValues[i], namesAndValues[i + 1], DbType.Object));
            var data = new DataSet();
            DatabaseOperations.ExecuteSelectQuery(sql, parameters, TestDatabase.Start(), ref data).Assert();
            return data.Tables[0];
        }

        /// <summary>Turns a feature switch on or off and clears the cache that holds the switches.</summary>
        public static void FeatureSwitch(BillingFeatureSwitches featureSwitch, bool on)
        {
            TestDatabase.Scalar("INSERT INTO Billing.FeatureSwitch (FeatureSwitchKey, ActiveFlag) VALUES (@p0, @p1) ON CONFLICT (FeatureSwitchKey) DO UPDATE SET ActiveFlag = EXCLUDED.ActiveFlag",
                (int)featureSwitch, on ? "Y" : "N");
            HelperMethods.ClearFeatureSwitchCollectionCache();
        }
    }
}
