using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Billing.BillingCommon;
using Welririx.Core;
using Welririx.Core.Data;
using Welririx.Core.Data.StmtHandler.SqlBuilder;
using Xunit;

#pragma warning disable 618 // FormatDateTimeToString is obsolete and still one of the helpers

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
            DatabaseOperations.GetPrimaryKey(user, ref first).Assert();
            DatabaseOperations.ExecuteNonSelectQuery("INSERT INTO BILLING.ACCOUNT (ACCOUNTNUMBER) VALUES (@Number)", number, user).Assert();
            DatabaseOperations.GetPrimaryKey(user, ref second).Assert();
            Assert.Equal(first + 1, second);

            var data = new DataSet();
            DatabaseOperations.ExecuteSelectQuery("SELECT ACCOUNTKEY FROM BILLING.ACCOUNT WHERE ACCOUNTNUMBER = @Number ORDER BY 1", number, user, ref data).Assert();
            Assert.Equal(new object[] { first, second }, data.Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
            int rows;
            DatabaseOperations.ExecuteNonSelectQuery("UPDATE BILLING.ACCOUNT SET ACCOUNTSTATUS = 'A' WHERE ACCOUNTNUMBER = @Number", number, user, out rows).Assert();
            Assert.Equal(2, rows);

            int key;
            DatabaseOperations.ExecuteAndGetPrimaryKey(new AccountInserts("OPS-2"), user, out key).Assert();
            Assert.Equal("OPS-2", Number(key));
            // The engine takes one insert only.
            var twoInserts = DatabaseOperations.ExecuteAndGetPrimaryKey(new AccountInserts("OPS-3", "OPS-4"), user, out key);
            Assert.True(twoInserts.HasFailed);
            Assert.Equal(0, key);
            Assert.Equal(0L, TestDatabase.Scalar("SELECT COUNT(*) FROM BILLING.ACCOUNT WHERE ACCOUNTNUMBER IN ('OPS-3', 'OPS-4')"));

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
            Assert.Equal(2519982L, zero.Code);
        }

        [Fact]
        public void HelperMethodsOverTheDatabase()
        {
            var user = TestDatabase.Start();
            var keys = new[] { "HLP-B", "HLP-A", "HLP-B", null }.Select(n => Db.Insert("BILLING.ACCOUNT", "ACCOUNTKEY", "ACCOUNTNUMBER", (object)n ?? DBNull.Value)).ToArray();
            var parameters = new DBParameterCollection { new DBParameter("@accntKey4", keys[0], DbType.Int32) };
            var names = HelperMethods.CreateParameters(5, keys, parameters);
            Assert.Equal(new[] { "@accntKey0", "@accntKey1", "@accntKey2", "@accntKey3", "@accntKey4" }, names);
            // A name already in the collection keeps its value.
            Assert.Equal(keys[0], parameters.Contains("@accntKey4").Value);
            var data = new DataSet();
            DatabaseOperations.ExecuteSelectQuery("SELECT ACCOUNTNUMBER FROM BILLING.ACCOUNT WHERE ACCOUNTKEY IN (" + string.Join(", ", names) + ")", parameters, user, ref data).Assert();
            var distinct = HelperMethods.SelectDistinct("Numbers", data.Tables[0], "ACCOUNTNUMBER");
            Assert.Equal(new object[] { DBNull.Value, "HLP-A", "HLP-B" }, distinct.Rows.Cast<DataRow>().Select(r => r[0]));

            DBParameter zero;
            var nullFunction = HelperMethods.GetNullFunc(user.GetProvider().PlatformVendor, "MAX(TRANAMT)", 5, "@Default", out zero);
            Assert.Equal("ISNULL(MAX(TRANAMT), @Default)", nullFunction);
            DatabaseOperations.ExecuteSelectQuery("SELECT " + nullFunction + " FROM BILLING.ACCTTRAN WHERE ACCOUNTKEY = -1", new DBParameterCollection { zero }, user, ref data).Assert();
            Assert.Equal(5m, data.Tables[0].Rows[0][0]);
            Assert.Equal("NVL(EXPIREDATE, @From)", HelperMethods.GetNullFunc(PlatformVendor.Oracle, "EXPIREDATE", "@From"));

            var christmas = new DateTime(2020, 12, 25, 22, 30, 0);
            var read = TestDatabase.Scalar("SELECT CAST(" + HelperMethods.FormatDateTimeToString(christmas, PlatformVendor.SqlServer) + " AS timestamp)");
            Assert.Equal(christmas, HelperMethods.ParseDateTimeValue(read));
            Assert.Equal(DateTime.MinValue, HelperMethods.ParseDateTimeValue(DBNull.Value));
            Assert.Equal(DateTime.MinValue, HelperMethods.ParseDateTimeValue("no date"));
            Assert.Equal(" TO_DATE('12/25/2020 10:30:00 PM', 'mm/dd/yyyy hh:mi:ss AM') ", HelperMethods.FormatDateTimeToString(christmas, PlatformVendor.Oracle));

            int account = keys[1];
            int pending = Db.Insert("BILLING.LINEITEM", "LINEITEMKEY", "PENDTYPE", "C");
            const string depTran = "ACCOUNTKEY, LINEITEMKEY, TRANSACTIONDESIGNATOR, TRANAMT, TRANDTTM";
            Db.Insert("BILLING.DEPTRAN", "DEPTRANNO", depTran, account, 1, 3, 75.456m, new DateTime(2020, 1, 1));
            Db.Insert("BILLING.DEPTRAN", "DEPTRANNO", depTran, account, pending, 3, 10m, new DateTime(2020, 1, 1));
            Assert.Equal(75.46, HelperMethods.VerifyDepositPayoffAmount(user, account, 100));
            Assert.Equal(50.0, HelperMethods.VerifyDepositPayoffAmount(user, account, 50));
            Assert.Equal(85.46, HelperMethods.VerifyDepositPayoffAmount(user, account, 100, true));
        }
    }
}
