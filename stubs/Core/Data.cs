// Stand-in for the Welririx.Core framework (not the real one): the data layer, on PostgreSQL
// through Npgsql. The provider reports itself as SQL Server so that the billing code takes its
// SQL Server branch; its dialect renders what PostgreSQL runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;
using Welririx.Core.Data.Engine;
using Welririx.Core.Data.Provider;
using Welririx.Core.Data.Provider.Dialect;
using Welririx.Core.Security;

namespace Welririx.Core.Data
{
    public enum PlatformVendor
    {
        SqlServer,
        Oracle
    }

    public enum DBStatementType
    {
        DML
    }

    public enum ComparisonOperator
    {
        Equal,
        NotEqualTo,
        Contains,
        IsNot,
        IsNotNull,
        GreaterThanOrEqual,
        LessThanOrEqual,
        LessThanOrEqualTo = LessThanOrEqual
    }

    public enum ArrayComparisonOperator
    {
        AnyOf
    }

    public class DBParameter
    {
        public DBParameter(string parameterName, object value, DbType dbType)
        {
            ParameterName = parameterName;
            Value = value;
            DbType = dbType;
        }

        public string ParameterName { get; private set; }
        public object Value { get; private set; }
        public DbType DbType { get; private set; }
    }

    public class DBParameterCollection : IEnumerable<DBParameter>
    {
        private readonly List<DBParameter> _parameters = new List<DBParameter>();

        public void Add(DBParameter parameter) { _parameters.Add(parameter); }

        /// <summary>The parameter of that name, or null.</summary>
        public DBParameter Contains(string parameterName)
        {
            return _parameters.FirstOrDefault(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<DBParameter> GetEnumerator() { return _parameters.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _parameters.GetEnumerator(); }
    }

    /// <summary>A statement with its parameters.</summary>
    public class DBStmtAndAll
    {
        public DBStmtAndAll(string sql) : this(sql, new DBParameterCollection(), DBStatementType.DML) { }

        /// <summary>The statement type does not matter to PostgreSQL.</summary>
        public DBStmtAndAll(string sql, DBParameterCollection parameters, DBStatementType statementType)
        {
            Sql = sql;
            Parameters = parameters ?? new DBParameterCollection();
        }

        public string Sql { get; private set; }
        public DBParameterCollection Parameters { get; private set; }

        public void AddParameter(string name, object value)
        {
            Parameters.Add(new DBParameter(name, value, DbType.Object));
        }
    }

    public static class DataServices
    {
        public static Result ExecSQL(IDBProvider provider, string sql, DBParameterCollection parameters, out DataSet data)
        {
            DataTable table;
            var result = provider.Select(sql, parameters, out table);
            data = new DataSet();
            if (table != null) data.Tables.Add(table);
            return result;
        }

        public static Result ExecSQL(IDBProvider provider, string sql, DBParameterCollection parameters, out IDataReader reader)
        {
            DataTable table;
            var result = provider.Select(sql, parameters, out table);
            reader = table == null ? null : table.CreateDataReader();
            return result;
        }

        public static Result ExecSqlNonSelect(IDBProvider provider, DBStmtAndAll statement, ref int rowsAffected)
        {
            return provider.Execute(statement.Sql, statement.Parameters, out rowsAffected);
        }
    }

    /// <summary>Marks a query service class as the one for a database vendor.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class QueryServiceProviderAttribute : Attribute
    {
        public QueryServiceProviderAttribute(PlatformVendor vendor) { Vendor = vendor; }

        public PlatformVendor Vendor { get; private set; }
    }

    /// <summary>Base of the vendor-specific SQL text services.</summary>
    public abstract class QueryService
    {
        public IDBProvider Provider { get; private set; }

        public static T ResolveFor<T>() where T : QueryService
        {
            return ResolveFor<T>(UserSecurityService.CurrentUser.UsersDefaultProvider);
        }

        /// <summary>The subclass of T marked for the provider's vendor.</summary>
        public static T ResolveFor<T>(IDBProvider provider) where T : QueryService
        {
            var type = ServerApplication.LoadedTypes()
                .FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract
                    && t.GetCustomAttributes(typeof(QueryServiceProviderAttribute), false).Cast<QueryServiceProviderAttribute>().Any(a => a.Vendor == provider.PlatformVendor));
            if (type == null) throw new InvalidOperationException("No " + typeof(T).Name + " for " + provider.PlatformVendor);
            var service = (T)Activator.CreateInstance(type);
            service.Provider = provider;
            return service;
        }
    }

    public class DataFactory
    {
        private static readonly DataFactory _instance = new DataFactory();

        public static DataFactory GetInstance() { return _instance; }

        public Result GetEngine(IDBProvider provider, out IDataEngine engine)
        {
            engine = new DataEngine(provider);
            return Result.Success;
        }

        private class DataEngine : IDataEngine
        {
            private readonly IDBProvider _provider;

            public DataEngine(IDBProvider provider) { _provider = provider; }

            /// <summary>
            /// Runs the inserts in one transaction. The key of each is the value the command returns
            /// (INSERT ... RETURNING), else the identity it generated on this connection.
            /// </summary>
            public Result InsertAndReturnKeys(DBStmtAndAll[] commands, string identityParameterName, out IEnumerable<int> keys)
            {
                var list = new List<int>();
                keys = list;
                var result = _provider.BeginTransaction("InsertAndReturnKeys");
                foreach (var command in commands)
                {
                    object key;
                    result += _provider.ExecuteScalar(command.Sql, command.Parameters, out key);
                    if (result.IsSuccess && (key == null || key == DBNull.Value)) result += _provider.ExecuteScalar("SELECT scope_identity()", null, out key);
                    if (result.HasFailed) break;
                    list.Add(Convert.ToInt32(key));
                }
                return result + (result.IsSuccess ? _provider.CommitTransaction("InsertAndReturnKeys") : _provider.RollBackTransaction("InsertAndReturnKeys"));
            }
        }
    }
}

namespace Welririx.Core.Data.Engine
{
    public interface IDataEngine
    {
        Result InsertAndReturnKeys(DBStmtAndAll[] commands, string identityParameterName, out IEnumerable<int> keys);
    }
}

namespace Welririx.Core.Data.StmtHandler.SqlBuilder
{
    /// <summary>Builds the insert statements of a table; the caller supplies it.</summary>
    public interface ITableInfoSqlBuilder
    {
        DBStmtAndAll[] CreateCommand();
        string IdentityParameterName { get; }
    }
}

namespace Welririx.Core.Extensions
{
    public static class DataSetExtensions
    {
        public static bool HasRows(this DataSet dataSet)
        {
            return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0;
        }
    }
}

namespace Welririx.Core.Data.Provider
{
    public interface IDBProvider
    {
        PlatformVendor PlatformVendor { get; }
        Dialect.Dialect Dialect { get; }
        Result ExecuteAScalarCall(string sql, out object value);
        string GenerateStatement(CDBSchema schema, string select, string from, string joins, string where, string groupBy, string orderBy, string having, string extra, bool distinct, int pageNumber, int pageSize, bool paged, ref DBParameterCollection parameters);
        Result Select(string sql, DBParameterCollection parameters, out DataTable table);
        Result Execute(string sql, DBParameterCollection parameters, out int rowsAffected);
        Result ExecuteScalar(string sql, DBParameterCollection parameters, out object value);
        Result BeginTransaction(string context);
        Result CommitTransaction(string context);
        Result RollBackTransaction(string context);
    }

    /// <summary>
    /// One PostgreSQL connection, opened on first use. Transactions nest: only the outermost
    /// begin and commit reach the database, and a rollback at any depth rolls the whole one back.
    /// </summary>
    public class PgSqlProvider : IDBProvider
    {
        private const long DatabaseErrorCode = 9000;
        private readonly string _connectionString;
        private NpgsqlConnection _connection;
        private NpgsqlTransaction _transaction;
        private int _depth;

        static PgSqlProvider()
        {
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public PgSqlProvider(string connectionString, PlatformVendor vendor = PlatformVendor.SqlServer)
        {
            _connectionString = connectionString;
            PlatformVendor = vendor;
            Dialect = new PgSqlDialect();
        }

        public PlatformVendor PlatformVendor { get; private set; }
        public Dialect.Dialect Dialect { get; private set; }

        private NpgsqlCommand Command(string sql, IEnumerable<DBParameter> parameters)
        {
            if (_connection == null)
            {
                var connection = new NpgsqlConnection(_connectionString);
                connection.Open();
                _connection = connection;
            }
            var command = new NpgsqlCommand(sql, _connection, _transaction);
            foreach (var parameter in parameters ?? Enumerable.Empty<DBParameter>())
            {
                var value = parameter.Value ?? DBNull.Value;
                if (value is Enum) value = Convert.ToInt32(value);
                if (value is char) value = value.ToString();
                var npgsqlParameter = new NpgsqlParameter(parameter.ParameterName.TrimStart('@', ':'), value);
                if (parameter.DbType != DbType.Object && value != DBNull.Value) npgsqlParameter.DbType = parameter.DbType;
                command.Parameters.Add(npgsqlParameter);
            }
            return command;
        }

        private Result Run(string sql, Action action)
        {
            try
            {
                action();
                return Result.Success;
            }
            catch (Exception e) when (e is NpgsqlException || e is InvalidCastException || e is FormatException || e is InvalidOperationException)
            {
                return new Result(this, DatabaseErrorCode, ResultSeverity.Error, e.Message + " in: " + sql, e);
            }
        }

        public Result Select(string sql, DBParameterCollection parameters, out DataTable table)
        {
            var filled = new DataTable();
            var result = Run(sql, () =>
            {
                using (var command = Command(sql, parameters))
                using (var reader = command.ExecuteReader())
                {
                    filled.Load(reader);
                }
            });
            table = result.IsSuccess ? filled : null;
            return result;
        }

        public Result Execute(string sql, DBParameterCollection parameters, out int rowsAffected)
        {
            int rows = 0;
            var result = Run(sql, () =>
            {
                using (var command = Command(sql, parameters)) rows = command.ExecuteNonQuery();
            });
            rowsAffected = rows;
            return result;
        }

        public Result ExecuteScalar(string sql, DBParameterCollection parameters, out object value)
        {
            object scalar = null;
            var result = Run(sql, () =>
            {
                using (var command = Command(sql, parameters)) scalar = command.ExecuteScalar();
            });
            value = scalar;
            return result;
        }

        public Result ExecuteAScalarCall(string sql, out object value)
        {
            return ExecuteScalar(sql, null, out value);
        }

        /// <summary>A SELECT of the parts given; a paged one returns rows pageSize * (pageNumber - 1) + 1 onwards.</summary>
        public string GenerateStatement(CDBSchema schema, string select, string from, string joins, string where, string groupBy, string orderBy, string having, string extra, bool distinct, int pageNumber, int pageSize, bool paged, ref DBParameterCollection parameters)
        {
            var sql = (distinct ? select.Trim().Insert("SELECT".Length, " DISTINCT") : select) + " " + from + " " + joins
                + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where) + " " + groupBy
                + (string.IsNullOrWhiteSpace(having) ? "" : " HAVING " + having) + " " + orderBy + " " + extra;
            return paged ? sql + " LIMIT " + pageSize + " OFFSET " + pageSize * (pageNumber - 1) : sql;
        }

        public Result BeginTransaction(string context)
        {
            return Run("BEGIN", () =>
            {
                if (_depth == 0)
                {
                    Command("SELECT 1", null).Dispose();
                    _transaction = _connection.BeginTransaction();
                }
                _depth++;
            });
        }

        public Result CommitTransaction(string context)
        {
            return Run("COMMIT", () =>
            {
                if (_transaction != null && --_depth == 0)
                {
                    var transaction = _transaction;
                    _transaction = null;
                    transaction.Commit();
                }
            });
        }

        public Result RollBackTransaction(string context)
        {
            return Run("ROLLBACK", () =>
            {
                var transaction = _transaction;
                _transaction = null;
                _depth = 0;
                if (transaction != null) transaction.Rollback();
            });
        }
    }
}

namespace Welririx.Core.Data.Provider.Dialect
{
    public enum DateType
    {
        Year,
        Month,
        Day
    }

    /// <summary>Renders vendor-specific SQL fragments.</summary>
    public abstract class Dialect
    {
        /// <summary>The dialect of the current user's provider.</summary>
        public static Dialect Current { get { return UserSecurityService.CurrentUser.UsersDefaultProvider.Dialect; } }

        public abstract string RenderNullFunction();
        public abstract string RenderUpperFunction(string expression);
        public abstract string RenderUpperExpression(string column, string value);
        public abstract string RenderUpperExpression(string column, ComparisonOperator comparison, string value);
        public abstract string RenderUpperExpression(string column, ArrayComparisonOperator comparison, string[] values);
        public abstract string RenderNullExpression(string expression, object replacement);
        public abstract string RenderNullExpression(string column, string replacement, ComparisonOperator comparison, string value);
        public abstract string RenderDateAddFunction(string dateExpression, string amountExpression, DateType part);
        public abstract string RenderDatePartFunction(string dateExpression, DateType part);

        /// <summary>The SQL of a comparison: Equal and Contains are =, NotEqualTo and IsNot are &lt;&gt;.</summary>
        internal static string RenderOperator(ComparisonOperator comparison)
        {
            switch (comparison)
            {
                case ComparisonOperator.NotEqualTo:
                case ComparisonOperator.IsNot: return "<>";
                case ComparisonOperator.GreaterThanOrEqual: return ">=";
                case ComparisonOperator.LessThanOrEqual: return "<=";
                default: return "=";
            }
        }
    }

    public class PgSqlDialect : Dialect
    {
        public override string RenderNullFunction() { return "COALESCE"; }

        public override string RenderUpperFunction(string expression) { return "UPPER(" + expression + ")"; }

        public override string RenderUpperExpression(string column, string value) { return RenderUpperExpression(column, ComparisonOperator.Equal, value); }

        public override string RenderUpperExpression(string column, ComparisonOperator comparison, string value)
        {
            return RenderUpperFunction(column) + " " + RenderOperator(comparison) + " " + value;
        }

        public override string RenderUpperExpression(string column, ArrayComparisonOperator comparison, string[] values)
        {
            return RenderUpperFunction(column) + " IN (" + string.Join(", ", values) + ")";
        }

        public override string RenderNullExpression(string expression, object replacement)
        {
            return "COALESCE(" + expression + ", " + Convert.ToString(replacement, System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        public override string RenderNullExpression(string column, string replacement, ComparisonOperator comparison, string value)
        {
            return "COALESCE(" + column + ", " + replacement + ") " + RenderOperator(comparison) + " " + value;
        }

        public override string RenderDateAddFunction(string dateExpression, string amountExpression, DateType part)
        {
            return "(" + dateExpression + " + (" + amountExpression + ") * INTERVAL '1 " + part.ToString().ToLowerInvariant() + "')";
        }

        public override string RenderDatePartFunction(string dateExpression, DateType part)
        {
            return "CAST(EXTRACT(" + part.ToString().ToUpperInvariant() + " FROM " + dateExpression + ") AS INT)";
        }
    }
}
