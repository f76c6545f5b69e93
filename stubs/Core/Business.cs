// Stand-in for the Welririx.Core framework (not the real one): business components. A component
// is one row of one table, its values kept by column name; related components are reached through
// their key columns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Welririx.Core.AccessControl;
using Welririx.Core.Data;
using Welririx.Core.Data.Provider;

namespace Welririx.Core.Business
{
    public static class NullDefault
    {
        public static readonly string StringDefault = string.Empty;
        public static readonly int IntDefault = 0;
        public static readonly long LongDefault = 0;
        public static readonly double DoubleDefault = 0;
        public static readonly decimal DecimalDefault = 0;
        public static readonly DateTime DateTimeDefault = DateTime.MinValue;
    }

    public enum ApprovalStatus
    {
        Submitted = 'S',
        Pending = 'E',
        Approved = 'A',
        Rejected = 'R',
        AutoApproved = 'U'
    }

    [Flags]
    public enum ComponentBatchFlags
    {
        None = 0,
        IgnoreParentComponents = 1,
        SkipUpdateCheck = 2,
        SkipDBNullProcessing = 4,
        OrphanedDetailsRemovalDeferred = 8
    }

    public interface IComponent
    {
        IAccessUser UserInfo { get; }
        bool IsLoaded { get; }
        object PrimaryKey { get; }
        string MonikerName { get; }
        Result LoadByKey();
        Result Add();
        Result Update();
        Result CopyFrom(IComponent source);
        Result BeginTransaction(string context);
        Result CommitTransaction(string context);
        Result RollBackTransaction(string context);
    }

    /// <summary>Components and collections that run as a user; NewComponent sets it.</summary>
    public interface IUserContext
    {
        IAccessUser UserInfo { get; set; }
    }

    public interface IComponentCollection : IEnumerable
    {
        int Count { get; }
        IComponent this[int index] { get; }
    }

    /// <summary>
    /// Base of the components: LoadByKey reads the row of the key, Add inserts the values set
    /// (the database gives the key when none, or key 1, is set) and Update writes them back.
    /// </summary>
    public abstract class Component : IComponent, IUserContext
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Component> _references = new Dictionary<string, Component>(StringComparer.OrdinalIgnoreCase);

        protected Component(string tableName, string keyColumn)
        {
            TableName = tableName;
            KeyColumn = keyColumn;
        }

        public string TableName { get; private set; }
        public string KeyColumn { get; private set; }
        public IAccessUser UserInfo { get; set; }
        public bool IsLoaded { get; private set; }
        public object PrimaryKey { get { return this[KeyColumn]; } }
        public virtual string MonikerName { get { return GetType().Name; } }

        protected IDBProvider Provider { get { return UserInfo.UsersDefaultProvider; } }

        /// <summary>The value of a column, null when it is not set.</summary>
        public object this[string column]
        {
            get
            {
                Component reference;
                if (_references.TryGetValue(column, out reference)) return reference.PrimaryKey;
                object value;
                return _values.TryGetValue(column, out value) && value != DBNull.Value ? value : null;
            }
            set
            {
                _references.Remove(column);
                _values[column] = value;
            }
        }

        protected T Get<T>(string column)
        {
            var value = this[column];
            if (value == null) return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum)
            {
                var text = value as string;
                return (T)Enum.ToObject(type, text != null ? (text.Length == 1 ? (object)(int)text[0] : int.Parse(text)) : Convert.ToInt32(value));
            }
            return (T)Convert.ChangeType(value, type);
        }

        /// <summary>A Y/N flag column.</summary>
        protected bool GetFlag(string column) { return string.Equals(Get<string>(column), "Y", StringComparison.OrdinalIgnoreCase); }

        protected void SetFlag(string column, bool value) { this[column] = value ? "Y" : "N"; }

        /// <summary>
        /// The component that the key column points at, loaded on first use; key 1 (none) or no key
        /// gives an empty component whose key can be set.
        /// </summary>
        protected T Ref<T>(string column) where T : class
        {
            Component reference;
            if (!_references.TryGetValue(column, out reference))
            {
                reference = (Component)(object)ServerApplication.NewComponent<T>(UserInfo);
                var key = this[column];
                reference[reference.KeyColumn] = key ?? 1;
                if (key != null && Convert.ToInt64(key) > 1) reference.LoadByKey();
                _references[column] = reference;
            }
            return reference as T;
        }

        protected void SetRef(string column, IComponent value)
        {
            _values.Remove(column);
            _references[column] = (Component)value;
        }

        /// <summary>Takes the values of a row read from the table.</summary>
        public void Fill(DataRow row)
        {
            _values.Clear();
            _references.Clear();
            foreach (DataColumn column in row.Table.Columns) _values[column.ColumnName] = row[column];
            IsLoaded = true;
        }

        public virtual Result LoadByKey()
        {
            DataTable table;
            var result = Provider.Select("SELECT * FROM " + TableName + " WHERE " + KeyColumn + " = @Key",
                new DBParameterCollection { new DBParameter("@Key", PrimaryKey, DbType.Object) }, out table);
            if (result.IsSuccess)
            {
                if (table.Rows.Count == 0) return result + Result.NoDataFound(this, MonikerName + " " + PrimaryKey + " not found");
                Fill(table.Rows[0]);
            }
            return result;
        }

        public virtual Result Add()
        {
            var columns = Columns().Where(c => c.Key != KeyColumn.ToUpperInvariant() || (c.Value != null && Convert.ToInt64(c.Value) > 1)).ToList();
            var parameters = new DBParameterCollection();
            columns.ForEach(c => parameters.Add(new DBParameter("@" + c.Key, c.Value ?? DBNull.Value, DbType.Object)));
            object key;
            var result = Provider.ExecuteScalar("INSERT INTO " + TableName + " (" + string.Join(", ", columns.Select(c => c.Key)) + ") VALUES ("
                + string.Join(", ", columns.Select(c => "@" + c.Key)) + ") RETURNING " + KeyColumn, parameters, out key);
            if (result.IsSuccess)
            {
                this[KeyColumn] = key;
                IsLoaded = true;
            }
            return result;
        }

        public virtual Result Update()
        {
            var columns = Columns().Where(c => c.Key != KeyColumn.ToUpperInvariant()).ToList();
            var parameters = new DBParameterCollection { new DBParameter("@Key", PrimaryKey, DbType.Object) };
            columns.ForEach(c => parameters.Add(new DBParameter("@" + c.Key, c.Value ?? DBNull.Value, DbType.Object)));
            int rows;
            return Provider.Execute("UPDATE " + TableName + " SET " + string.Join(", ", columns.Select(c => c.Key + " = @" + c.Key))
                + " WHERE " + KeyColumn + " = @Key", parameters, out rows);
        }

        /// <summary>Takes every value of a component of the same table but its key.</summary>
        public virtual Result CopyFrom(IComponent source)
        {
            var other = (Component)source;
            foreach (var column in other.Columns().Where(c => c.Key != KeyColumn.ToUpperInvariant())) this[column.Key] = column.Value;
            return Result.Success;
        }

        private IEnumerable<KeyValuePair<string, object>> Columns()
        {
            return _values.Keys.Concat(_references.Keys).Select(k => k.ToUpperInvariant()).Distinct()
                .Select(k => new KeyValuePair<string, object>(k, this[k]));
        }

        public Result BeginTransaction(string context) { return Provider.BeginTransaction(context); }
        public Result CommitTransaction(string context) { return Provider.CommitTransaction(context); }
        public Result RollBackTransaction(string context) { return Provider.RollBackTransaction(context); }
    }

    /// <summary>Base of the component collections: the rows of one table as components.</summary>
    public abstract class ComponentCollection<T> : IComponentCollection, IEnumerable<T>, IUserContext where T : Component, new()
    {
        protected readonly List<T> Items = new List<T>();

        public IAccessUser UserInfo { get; set; }
        public ComponentBatchFlags BatchFlags { get; set; }
        public int MaxRecords { get; set; }
        public int Count { get { return Items.Count; } }
        public IComponent this[int index] { get { return Items[index]; } }

        protected IDBProvider Provider { get { return UserInfo.UsersDefaultProvider; } }

        /// <summary>Fills the collection with the rows a query returns.</summary>
        protected Result LoadBySql(string sql, DBParameterCollection parameters)
        {
            DataTable table;
            var result = Provider.Select(sql, parameters, out table);
            Items.Clear();
            if (result.IsSuccess)
            {
                foreach (DataRow row in table.Rows.Cast<DataRow>().Take(MaxRecords > 0 ? MaxRecords : int.MaxValue))
                {
                    var item = new T { UserInfo = UserInfo };
                    item.Fill(row);
                    Items.Add(item);
                }
            }
            return result;
        }

        /// <summary>Loads the rows of the collection's entity that the common-ID operatives select.</summary>
        public Result Load(DBOperativeCollection select, DBOperativeCollection where, DBOperativeCollection orderBy)
        {
            var parameters = new DBParameterCollection();
            string sql;
            var result = QueryWriter.Select(new CDBSchema { Provider = Provider }, select, where, orderBy, parameters, out sql);
            return result.IsSuccess ? result + LoadBySql(sql, parameters) : result;
        }

        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
    }
}
