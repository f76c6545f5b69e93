// Stand-in for the Welririx.Core framework (not the real one): pagers over lists and free-form queries.
using System.Collections.Generic;
using System.Data;
using Welririx.Core.Data.Provider;

namespace Welririx.Core.Data.Paging
{
    public class ListPager<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        public ListPager(List<T> items) { _items = items; }

        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    /// <summary>Reads a query given in parts (select list, from, where, order by) one page at a time.</summary>
    public class FreeFormPager
    {
        private readonly string _selectColumns, _fromTables, _whereClause, _orderBy;
        private readonly IDBProvider _provider;

        public FreeFormPager(string selectColumns, string fromTables, string whereClause, string orderBy, IDBProvider provider)
        {
            _selectColumns = selectColumns;
            _fromTables = fromTables;
            _whereClause = whereClause;
            _orderBy = orderBy;
            _provider = provider;
            Params = new DBParameterCollection();
        }

        public DBParameterCollection Params { get; private set; }

        /// <summary>The rows of page pageNumber (from 1) of pageSize rows each.</summary>
        public Result GetPage(int pageNumber, int pageSize, out DataTable page)
        {
            var parameters = Params;
            var sql = _provider.GenerateStatement(null, _selectColumns, _fromTables, "", _whereClause, "", _orderBy, "", "", false, pageNumber, pageSize, true, ref parameters);
            return _provider.Select(sql, parameters, out page);
        }
    }
}
