/*
 * Runs DatabaseOperations against the test database. Each test gets its user from
 * TestDatabase.Start, passes it to every call, and checks each Result with Assert or HasFailed.
 * The first test chains inserts, key reads, a select and an update over rows that share one
 * account number, then inserts through a statement builder. The second feeds bad SQL and a zero
 * key and checks for error results.
 */
using System;
using System.Data;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core.Data;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Xunit;

namespace Welririx.Billing.Tests
{
    public class DatabaseOperationsTests
    {
        /// <summary>The caller's insert builder: one account insert per number.</summary>
        private class AccountInserts : ITableInfoSqlBuilder
        {
            private readonly string[] _numbers;

            public AccountInserts(params string[] numbers) { _numbers = numbers; }

            public string IdentityParameterName { get { return "@AccountKey"; } }

            public DBStmtAndAll[] CreateCommand()
            {
                return _numbers.Select(n =>
                {
                    var statement = new DBStmtAndAll("INSERT INTO BILLING.ACCOUNT (ACCOUNTNUMBER) VALUES (@Number)");
                    statement.AddParameter("@Number", n);
                    return statement;
                }).ToArray();
            }
        }

        /// <summary>
        /// Reads back the number stored under a key, to check which row a returned key points at.
        /// </summary>
        private static string Number(int accountKey)
        {
            return (string)TestDatabase.Scalar("SELECT ACCOUNTNUMBER FROM BILLING.ACCOUNT WHERE ACCOUNTKEY = @p0", accountKey);
        }

        [Fact]
        public void SelectNonSelectAndPrimaryKeys()
        {
            var user = TestDatabase.Start();
            var number = new DBParameterCollection { new DBParameter("@Number", "OPS-1", DbType.String) };
            DatabaseOperations.ExecuteNonSelectQuery("INSERT INTO BILLING.ACCOUNT (ACCOUNTNUMBER) VALUES (@Number)", number, user).Assert();
            int first = 0, second = 0;
            // GetPrimaryKey reads the key of the insert just run for this user, so it must follow
            // each insert; two inserts in a row give consecutive keys.
            DatabaseOperations.GetPrimaryKey(user, ref first).Assert();
            DatabaseOperations.ExecuteNonSelectQuery("INSERT INTO BILLING.ACCOUNT (ACCOUNTNUMBER) VALUES (@Number)", number, user).Assert();
            DatabaseOperations.GetPrimaryKey(user, ref second).Assert();
            Assert.Equal(first + 1, second);
            long bigKey = 0;
#pragma warning disable 618
            DatabaseOperations.ExecuteNonSelectAndGetPrimaryKey("SELECT 5000000000", new DBParameterCollection(), user, ref bigKey).Assert();
#pragma warning restore 618
            Assert.Equal(5000000000L, bigKey);

            var data = new DataSet();
            DatabaseOperations.ExecuteSelectQuery("SELECT ACCOUNTKEY FROM BILLING.ACCOUNT WHERE ACCOUNTNUMBER = @Number ORDER BY 1", number, user, ref data).Assert();
            Assert.Equal(new object[] { first, second }, data.Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
            int rows;
            // Both inserts share OPS-1, so the update touches two rows and the out parameter
            // reports 2.
            DatabaseOperations.ExecuteNonSelectQuery("UPDATE BILLING.ACCOUNT SET ACCOUNTSTATUS = 'A' WHERE ACCOUNTNUMBER = @Number", number, user, out rows).Assert();
            Assert.Equal(2, rows);

            int key;
            DatabaseOperations.ExecuteAndGetPrimaryKey(new AccountInserts("OPS-2"), user, out key).Assert();
            Assert.Equal("OPS-2", Number(key));
            // The engine takes one insert only.
            var twoInserts = DatabaseOperations.ExecuteAndGetPrimaryKey(new AccountInserts("OPS-3", "OPS-4"), user, out key);
            Assert.True(twoInserts.HasFailed);
            // On failure the key comes back as 0 and neither account is left behind, so the first
            // insert is not kept either.
            Assert.Equal(0, key);
            Assert.Equal(0L, TestDatabase.Scalar("SELECT COUNT(*) FROM BILLING.ACCOUNT WHERE ACCOUNTNUMBER IN ('OPS-3', 'OPS-4')"));

            // The sequence name is the schema, a ZEQ_ prefix and the name, read from DUAL with a
            // leading space.
            Assert.Equal(" SELECT Billing.ZEQ_Fee.NEXTVAL AS ID from DUAL", DatabaseOperations.GetOracleSequenceNextValSql("Billing", "Fee"));
        }

        [Fact]
        public void BadSqlAndAZeroKeyGiveAnErrorResult()
        {
            var user = TestDatabase.Start();
            var data = new DataSet();
            Assert.True(DatabaseOperations.ExecuteSelectQuery("SELECT * FROM BILLING.NOSUCHTABLE", user, ref data).HasFailed);
            int rows;
            Assert.True(DatabaseOperations.ExecuteNonSelectQuery("UPDATE BILLING.NOSUCHTABLE SET X = 1", null, user, out rows).HasFailed);
            Assert.Equal(0, rows);
            int key = 0;
            var zero = DatabaseOperations.GetKeyBySQLQuery("SELECT 0", user, ref key);
            // A query returning 0 yields no key, only a Result whose Code is compared as a long.
            Assert.Equal(2519982L, zero.Code);
        }
    }
}
