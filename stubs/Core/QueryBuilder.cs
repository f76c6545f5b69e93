// Stand-in for the Welririx.Core framework (not the real one): the query builder over common IDs.
using System;
using System.Collections.Generic;
using Welririx.Core.Data.Paging;
using Welririx.Core.Data.Provider;

namespace Welririx.Core.Data
{
    public enum Concatinator
    {
        None,
        And,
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
    }

    public class IDOperativeByCommonID : IDOperative
    {
        public IDOperativeByCommonID(string productFamily, string commonId) { throw new NotImplementedException(); }
        public IDOperativeByCommonID(string productFamily, string commonId, ComparisonOperator comparison, object value) { throw new NotImplementedException(); }
        public IDOperativeByCommonID(string productFamily, string commonId, OrderByDirection direction) { throw new NotImplementedException(); }
        public IDOperativeByCommonID AliasColumn(string alias) { throw new NotImplementedException(); }
    }

    public class IDOpFreeForm : IDOperative
    {
        public IDOpFreeForm(string sqlText) { throw new NotImplementedException(); }
        public IDOpFreeForm(string format, params IDOperative[] operatives) { throw new NotImplementedException(); }
    }

    public class IDOpNestCollection : IDOperative
    {
        public IDOpNestCollection(DBOperativeCollection operatives, Concatinator innerConcatinator, Concatinator outerConcatinator) { throw new NotImplementedException(); }
    }

    public class DBOperativeCollection : List<IDOperative>
    {
    }

    public class CDBSchema
    {
    }

    public class SchemaLoader
    {
        public Result AddBestEffortSchemaInformation(DBOperativeCollection operatives, ref CDBSchema schema) { throw new NotImplementedException(); }
    }

    public class DBUnionCollection
    {
        public void AddUnion(DBOperativeCollection select, DBOperativeCollection where, CDBSchema schema) { throw new NotImplementedException(); }
    }

    public class DataSource
    {
        public Result Init(object context, IDBProvider provider) { throw new NotImplementedException(); }
        public Result Select_AsSingleTable(DBUnionCollection union, DBOperativeCollection orderBy, out DataSetPager pager) { throw new NotImplementedException(); }
        public Result Select_AsSingleTable(DBUnionCollection union, out DataSetPager pager) { throw new NotImplementedException(); }
    }

    /// <summary>The SQL of a select over one entity.</summary>
    internal static class CommonIdQuery
    {
        public static Result Build(IDBProvider provider, DBOperativeCollection select, DBOperativeCollection where, DBOperativeCollection orderBy, DBParameterCollection parameters, out string sql)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Welririx.Core.Data.Paging
{
    public class DataTablePager
    {
        public bool AutoPage { get; set; }
    }

    public class DataSetPager
    {
        public IList<DataTablePager> Tables { get { throw new NotImplementedException(); } }
    }
}
