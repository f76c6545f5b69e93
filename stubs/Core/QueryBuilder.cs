// Stand-in for the Welririx.Core framework (not the real one): the query builder over common IDs.
//
// How a common ID maps to the database: one rule, and the few exceptions the schema needs.
//   A common ID is Entity[.Relation...][.Field].
//   - Entity E is the table Billing.E; its key column is EKEY.
//   - A relation segment R (any segment between the entity and the field) is the column RKEY of
//     the table reached so far, LEFT JOINed to the key column of entity R.
//   - The last segment F is the column F of the table reached so far. When that table has no
//     column F, F is a relation and stands for its column RKEY
//     (LineItemPendingStates.LineItem = LINEITEMPENDINGSTATES.LINEITEMKEY).
//   - A common ID that is only the entity selects every column of its table.
//   - In one schema (one select with its where), the entity of the first common ID is the root;
//     a common ID that starts with another entity R means the entity reached from the root
//     through relation R (with root AdjustmentApproval, Adjustment.Status is
//     AdjustmentApproval.Adjustment.Status).
// Exceptions:
//   - The employee relations AdjustedBy, SubmittedBy, ApprovedBy and RejectedBy lead to entity
//     Employee, the table Resources.Employee keyed by EMPLOYEEID; their column is R itself and
//     holds the employee ID (the code compares AdjustmentApproval.SubmittedBy with an EmployeeID).
//   - AdjustmentTypeSetup leads to entity LineItemSetup through column ADJTYPESUKEY, and
//     ApprovalComments, RejectionComments and SubmissionComments lead to entity Comments.
//   - Fields the given SQL names otherwise: Account.Number = ACCOUNTNUMBER,
//     LineItemSetup.Code = LINEITEM.
// Comparisons: Equal and Contains are =, NotEqualTo and IsNot are <>, IsNotNull ignores its value.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core.Data.Paging;
using Welririx.Core.Data.Provider;

namespace Welririx.Core.Data
{
    public enum Concatinator
    {
        None,
        Or
    }

    public enum OrderByDirection
    {
        Ascending,
        DescendingOrder
    }

    /// <summary>A fragment of a query.</summary>
    public abstract class IDOperative
    {
        /// <summary>Adds the joins the fragment needs to the schema.</summary>
        internal abstract Result AddTo(CDBSchema schema);
    }

    /// <summary>A column or a whole entity, named by its common ID; as a select, a condition or a sort.</summary>
    public class IDOperativeByCommonID : IDOperative
    {
        public IDOperativeByCommonID(string productFamily, string commonId)
        {
            CommonId = commonId;
        }

        public IDOperativeByCommonID(string productFamily, string commonId, ComparisonOperator comparison, object value) : this(productFamily, commonId)
        {
            Comparison = comparison;
            Value = value;
        }

        public IDOperativeByCommonID(string productFamily, string commonId, OrderByDirection direction) : this(productFamily, commonId)
        {
            Direction = direction;
        }

        internal string CommonId { get; private set; }
        internal ComparisonOperator Comparison { get; private set; }
        internal object Value { get; private set; }
        internal OrderByDirection Direction { get; private set; }
        internal string Alias { get; private set; }

        public IDOperativeByCommonID AliasColumn(string alias)
        {
            Alias = alias;
            return this;
        }

        internal override Result AddTo(CDBSchema schema)
        {
            string expression;
            return schema.Resolve(this, out expression);
        }
    }

    /// <summary>SQL text as written; the format form puts the rendered common IDs in {0}, {1}, ...</summary>
    public class IDOpFreeForm : IDOperative
    {
        private readonly string _text;
        private readonly IDOperative[] _operatives;

        public IDOpFreeForm(string sqlText) : this(sqlText, null) { }

        public IDOpFreeForm(string format, params IDOperative[] operatives)
        {
            _text = format;
            _operatives = operatives ?? new IDOperative[0];
        }

        internal override Result AddTo(CDBSchema schema)
        {
            return _operatives.Aggregate(Result.Success, (result, operative) => result + operative.AddTo(schema));
        }

        internal Result Render(CDBSchema schema, out string sql)
        {
            var result = Result.Success;
            if (_operatives.Length == 0)
            {
                sql = _text;
                return result;
            }
            var arguments = new object[_operatives.Length];
            for (int i = 0; i < arguments.Length; i++)
            {
                string expression = null;
                var byId = _operatives[i] as IDOperativeByCommonID;
                result += byId != null ? schema.Resolve(byId, out expression)
                    : new Result(this, QueryWriter.ErrorCode, ResultSeverity.Error, "Only common IDs can fill a free form: " + _text);
                arguments[i] = expression;
            }
            sql = string.Format(_text, arguments);
            return result;
        }
    }

    /// <summary>
    /// A parenthesised group of conditions: the inner concatinator joins its items (None = AND),
    /// the outer one joins the group to the item before it (None = the enclosing group's own).
    /// </summary>
    public class IDOpNestCollection : IDOperative
    {
        public IDOpNestCollection(DBOperativeCollection operatives, Concatinator innerConcatinator, Concatinator outerConcatinator)
        {
            Operatives = operatives;
            Inner = innerConcatinator;
            Outer = outerConcatinator;
        }

        internal DBOperativeCollection Operatives { get; private set; }
        internal Concatinator Inner { get; private set; }
        internal Concatinator Outer { get; private set; }

        internal override Result AddTo(CDBSchema schema)
        {
            return Operatives.Aggregate(Result.Success, (result, operative) => result + operative.AddTo(schema));
        }
    }

    public class DBOperativeCollection : List<IDOperative>
    {
    }

    /// <summary>The tables of one query: its root entity and the joins its common IDs need.</summary>
    public class CDBSchema
    {
        private static readonly Dictionary<string, HashSet<string>> _columns = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] EmployeeRelations = { "AdjustedBy", "SubmittedBy", "ApprovedBy", "RejectedBy" };
        private static readonly string[] CommentRelations = { "ApprovalComments", "RejectionComments", "SubmissionComments" };

        private readonly List<Table> _tables = new List<Table>();

        private class Table
        {
            public string Path;
            public string Entity;
            public string Name;
            public string Alias;
            public string Join;
        }

        internal IDBProvider Provider { get; set; }

        /// <summary>The SQL expression of the common ID (alias.COLUMN, or alias.* for a whole entity).</summary>
        internal Result Resolve(IDOperativeByCommonID operative, out string expression)
        {
            expression = null;
            var result = Result.Success;
            var segments = operative.CommonId.Split('.').ToList();
            if (_tables.Count == 0) result += AddTable(segments[0], segments[0], null);
            if (!result.IsSuccess) return result;
            var table = _tables[0];
            // Another first entity is the one reached from the root through the relation of its name.
            if (string.Equals(segments[0], table.Entity, StringComparison.OrdinalIgnoreCase)) segments.RemoveAt(0);
            if (segments.Count == 0)
            {
                expression = table.Alias + ".*";
                return result;
            }
            for (int i = 0; i < segments.Count - 1 && result.IsSuccess; i++) result += Follow(table, segments[i], out table);
            string column = null;
            if (result.IsSuccess) result += FieldColumn(table, segments.Last(), operative.CommonId, out column);
            if (result.IsSuccess) expression = table.Alias + "." + column;
            return result;
        }

        /// <summary>FROM and the joins.</summary>
        internal string From()
        {
            return "FROM " + string.Join(" ", _tables.Select(t => t.Join == null ? t.Name + " " + t.Alias
                : "LEFT JOIN " + t.Name + " " + t.Alias + " ON " + t.Join));
        }

        private Result Follow(Table from, string relation, out Table to)
        {
            var path = from.Path + "." + relation;
            to = _tables.FirstOrDefault(t => string.Equals(t.Path, path, StringComparison.OrdinalIgnoreCase));
            if (to != null) return Result.Success;
            var entity = EmployeeRelations.Contains(relation) ? "Employee"
                : relation == "AdjustmentTypeSetup" ? "LineItemSetup"
                : CommentRelations.Contains(relation) ? "Comments" : relation;
            var result = AddTable(path, entity, KeyColumn(entity) + " = " + from.Alias + "." + RelationColumn(relation));
            to = result.IsSuccess ? _tables.Last() : null;
            return result;
        }

        /// <summary>A table of the query; join is "KEYCOLUMN = alias.COLUMN" of the table it is reached from.</summary>
        private Result AddTable(string path, string entity, string join)
        {
            var table = new Table { Path = path, Entity = entity, Name = TableName(entity), Alias = "t" + _tables.Count };
            if (join != null) table.Join = table.Alias + "." + join;
            var result = Columns(table.Name).Count == 0
                ? new Result(this, QueryWriter.ErrorCode, ResultSeverity.Error, "No table " + table.Name + " for entity " + entity + " (" + path + ")")
                : Result.Success;
            if (result.IsSuccess) _tables.Add(table);
            return result;
        }

        private Result FieldColumn(Table table, string field, string commonId, out string column)
        {
            column = table.Entity == "Account" && field == "Number" ? "ACCOUNTNUMBER"
                : table.Entity == "LineItemSetup" && field == "Code" ? "LINEITEM" : field.ToUpperInvariant();
            var columns = Columns(table.Name);
            if (columns.Contains(column)) return Result.Success;
            column = RelationColumn(field);
            if (columns.Contains(column)) return Result.Success;
            column = null;
            return new Result(this, QueryWriter.ErrorCode, ResultSeverity.Error, "Common ID " + commonId + ": " + table.Name + " has no column " + field + " or " + field + "KEY");
        }

        private static string TableName(string entity) { return entity == "Employee" ? "Resources.Employee" : "Billing." + entity; }

        private static string KeyColumn(string entity) { return entity == "Employee" ? "EMPLOYEEID" : entity.ToUpperInvariant() + "KEY"; }

        private static string RelationColumn(string relation)
        {
            return EmployeeRelations.Contains(relation) ? relation.ToUpperInvariant()
                : relation == "AdjustmentTypeSetup" ? "ADJTYPESUKEY" : relation.ToUpperInvariant() + "KEY";
        }

        /// <summary>The column names of a table, read once from the database.</summary>
        private HashSet<string> Columns(string tableName)
        {
            lock (_columns)
            {
                HashSet<string> columns;
                if (_columns.TryGetValue(tableName, out columns)) return columns;
                var parts = tableName.Split('.');
                DataTable table;
                var parameters = new DBParameterCollection
                {
                    new DBParameter("@SchemaName", parts[0].ToLowerInvariant(), DbType.String),
                    new DBParameter("@TableName", parts[1].ToLowerInvariant(), DbType.String)
                };
                columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (Provider.Select("SELECT column_name FROM information_schema.columns WHERE table_schema = @SchemaName AND table_name = @TableName", parameters, out table).IsSuccess)
                {
                    foreach (DataRow row in table.Rows) columns.Add(((string)row[0]).ToUpperInvariant());
                }
                if (columns.Count > 0) _columns[tableName] = columns;
                return columns;
            }
        }
    }

    /// <summary>Works out the tables and joins that common IDs need.</summary>
    public class SchemaLoader
    {
        private readonly IDBProvider _provider;

        public SchemaLoader(IDBProvider provider) { _provider = provider; }

        /// <summary>Adds the root and the joins of every common ID in the operatives (nested ones too).</summary>
        public Result AddBestEffortSchemaInformation(DBOperativeCollection operatives, ref CDBSchema schema)
        {
            if (schema == null) schema = new CDBSchema();
            schema.Provider = _provider;
            var result = Result.Success;
            foreach (var operative in operatives) result += operative.AddTo(schema);
            return result;
        }
    }

    /// <summary>Selects whose rows are put together with UNION ALL; each one has its own schema.</summary>
    public class DBUnionCollection
    {
        internal readonly List<Tuple<DBOperativeCollection, DBOperativeCollection, CDBSchema>> Selects = new List<Tuple<DBOperativeCollection, DBOperativeCollection, CDBSchema>>();

        public void AddUnion(DBOperativeCollection select, DBOperativeCollection where, CDBSchema schema)
        {
            Selects.Add(Tuple.Create(select, where, schema));
        }
    }

    /// <summary>Runs unions of common-ID selects.</summary>
    public class DataSource
    {
        private IDBProvider _provider;

        public Result Init(object context, IDBProvider provider)
        {
            _provider = provider;
            return provider == null ? new Result(this, QueryWriter.ErrorCode, ResultSeverity.Error, "DataSource needs a provider") : Result.Success;
        }

        public Result Select_AsSingleTable(DBUnionCollection union, out DataSetPager pager)
        {
            return Select_AsSingleTable(union, null, out pager);
        }

        /// <summary>
        /// The rows of every select of the union in one table; the order-by common IDs sort by the
        /// column that the first select gives them.
        /// </summary>
        public Result Select_AsSingleTable(DBUnionCollection union, DBOperativeCollection orderBy, out DataSetPager pager)
        {
            pager = null;
            var result = Result.Success;
            var parameters = new DBParameterCollection();
            var selects = new List<string>();
            foreach (var part in union.Selects)
            {
                var schema = part.Item3 ?? new CDBSchema();
                if (schema.Provider == null) schema.Provider = _provider;
                string sql;
                result += QueryWriter.Select(schema, part.Item1, part.Item2, null, parameters, out sql);
                selects.Add(sql);
            }
            var statement = string.Join(" UNION ALL ", selects);
            if (orderBy != null && orderBy.Count > 0 && union.Selects.Count > 0)
            {
                var names = new List<string>();
                foreach (IDOperativeByCommonID sort in orderBy)
                {
                    var column = union.Selects[0].Item1.OfType<IDOperativeByCommonID>()
                        .FirstOrDefault(s => string.Equals(s.CommonId, sort.CommonId, StringComparison.OrdinalIgnoreCase));
                    if (column == null)
                    {
                        result += new Result(this, QueryWriter.ErrorCode, ResultSeverity.Error, "Order by " + sort.CommonId + ": the union does not select it");
                        continue;
                    }
                    names.Add((column.Alias ?? column.CommonId.Split('.').Last()) + (sort.Direction == OrderByDirection.DescendingOrder ? " DESC" : " ASC"));
                }
                statement = "SELECT * FROM (" + statement + ") UNIONROWS ORDER BY " + string.Join(", ", names);
            }
            if (!result.IsSuccess) return result;
            DataTable table;
            result += _provider.Select(statement, parameters, out table);
            if (result.IsSuccess) pager = new DataSetPager(table);
            return result;
        }
    }

    /// <summary>Renders the select list, the conditions and the order of operatives over a schema.</summary>
    internal static class QueryWriter
    {
        public const long ErrorCode = 9100;

        public static Result Select(CDBSchema schema, DBOperativeCollection select, DBOperativeCollection where, DBOperativeCollection orderBy, DBParameterCollection parameters, out string sql)
        {
            sql = null;
            var result = Result.Success;
            var columns = new List<string>();
            foreach (var operative in select ?? new DBOperativeCollection())
            {
                string text;
                var free = operative as IDOpFreeForm;
                if (free != null)
                {
                    result += free.Render(schema, out text);
                    columns.Add(" " + text);
                    continue;
                }
                var byId = (IDOperativeByCommonID)operative;
                result += schema.Resolve(byId, out text);
                columns.Add((columns.Count == 0 ? "" : ", ") + text + (byId.Alias == null ? "" : " AS " + byId.Alias));
            }
            string condition;
            result += Condition(schema, where ?? new DBOperativeCollection(), Concatinator.None, parameters, out condition);
            var order = new List<string>();
            foreach (IDOperativeByCommonID sort in orderBy ?? new DBOperativeCollection())
            {
                string text;
                result += schema.Resolve(sort, out text);
                order.Add(text + (sort.Direction == OrderByDirection.DescendingOrder ? " DESC" : " ASC"));
            }
            if (!result.IsSuccess) return result;
            sql = "SELECT " + string.Concat(columns) + " " + schema.From()
                + (condition.Length == 0 ? "" : " WHERE " + condition)
                + (order.Count == 0 ? "" : " ORDER BY " + string.Join(", ", order));
            return result;
        }

        private static Result Condition(CDBSchema schema, DBOperativeCollection operatives, Concatinator inner, DBParameterCollection parameters, out string sql)
        {
            var result = Result.Success;
            sql = "";
            foreach (var operative in operatives)
            {
                string text;
                var joiner = inner == Concatinator.Or ? " OR " : " AND ";
                var nest = operative as IDOpNestCollection;
                var free = operative as IDOpFreeForm;
                if (nest != null)
                {
                    result += Condition(schema, nest.Operatives, nest.Inner, parameters, out text);
                    if (text.Length > 0) text = "(" + text + ")";
                    if (nest.Outer != Concatinator.None) joiner = nest.Outer == Concatinator.Or ? " OR " : " AND ";
                }
                else if (free != null)
                {
                    result += free.Render(schema, out text);
                }
                else
                {
                    result += Comparison(schema, (IDOperativeByCommonID)operative, parameters, out text);
                }
                if (string.IsNullOrEmpty(text)) continue;
                sql += (sql.Length == 0 ? "" : joiner) + text;
            }
            return result;
        }

        private static Result Comparison(CDBSchema schema, IDOperativeByCommonID operative, DBParameterCollection parameters, out string sql)
        {
            string column;
            var result = schema.Resolve(operative, out column);
            sql = null;
            if (!result.IsSuccess) return result;
            if (operative.Comparison == ComparisonOperator.IsNotNull)
            {
                sql = column + " IS NOT NULL";
                return result;
            }
            var name = "@cid" + parameters.Count();
            parameters.Add(new DBParameter(name, operative.Value, DbType.Object));
            sql = column + " " + Provider.Dialect.Dialect.RenderOperator(operative.Comparison) + " " + name;
            return result;
        }
    }
}

namespace Welririx.Core.Data.Paging
{
    /// <summary>One table of query rows; AutoPage asks the pager to hand them out page by page.</summary>
    public class DataTablePager
    {
        public DataTablePager(DataTable table) { Table = table; }

        public DataTable Table { get; private set; }
        public bool AutoPage { get; set; }
    }

    /// <summary>The tables a query returned.</summary>
    public class DataSetPager
    {
        private readonly List<DataTablePager> _tables = new List<DataTablePager>();

        public DataSetPager(params DataTable[] tables) { _tables.AddRange(tables.Select(t => new DataTablePager(t))); }

        public IList<DataTablePager> Tables { get { return _tables; } }
    }
}
