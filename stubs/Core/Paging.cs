// Stand-in for the Welririx.Core framework (not the real one): pagers over lists and free-form queries.
using System;
using System.Collections.Generic;
using Welririx.Core.Data;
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

    public class FreeFormPager
    {
        public FreeFormPager(string selectColumns, string fromTables, string whereClause, string orderBy, IDBProvider provider) { throw new NotImplementedException(); }
        public DBParameterCollection Params { get { throw new NotImplementedException(); } }
    }
}
