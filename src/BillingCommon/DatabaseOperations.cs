namespace Welririx.Billing.BillingCommon
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using Core;
    using Core.Data.StmtHandler.SqlBuilder;
    using Core.Data;
    using Core.AccessControl;

    /// <summary>
    /// Thin wrappers over DataServices and the data engine. Failures come back in a Result rather
    /// than as exceptions, except where a method says otherwise.
    /// </summary>
    public static class DatabaseOperations
    {
        /// <summary>
        /// Executes a SQL statement and returns a single primary key,
        /// using the same connection.
        /// </summary>
        /// <param name="builder">ISQLBuilder with a SQL to execute in the premises of ITableData</param>
        /// <param name="accessUser">IAccessUser</param>
        /// <param name="primaryKey">The newly inserted ID</param>
        /// <returns>Result with IsSuccess status</returns>
        public static Result ExecuteAndGetPrimaryKey(ITableInfoSqlBuilder builder, IAccessUser accessUser, out int primaryKey)
        {
            IEnumerable<int> id;
            Result result = ExecuteAndGetPrimaryKey(builder, accessUser, out id);

            // Uses the first key returned and gives 0 when there are none. Callers check the
            // Result, because 0 is not an error in itself here.
            if (result.IsSuccess && id.Count() > 0)
            {
                primaryKey = id.FirstOrDefault();
            }
            else
            {
                primaryKey = 0;
            }

            return result;
        }

        /// <summary>
        /// Overload function of Execute Select Query. When no DBParameterCollection is passed,
        /// this (Parent) method will be called, else do the original, which will go to the
        /// method with the signature has DBParameterCollection as argument
        /// </summary>
        /// <param name="query">String - Contains the select statement.</param>
        /// <param name="user">IAccessUser - The access user in context.</param>
        /// <param name="returnData">DataSet - Returns a data set which is populated by the Database.</param>
        /// <returns>Result</returns>
        public static Result ExecuteSelectQuery(string query, IAccessUser user, ref DataSet returnData)
        {
            return DatabaseOperations.ExecuteSelectQuery(query, null, user, ref returnData);
        }

        public static Result ExecuteSelectQuery(string query, DBParameterCollection executeParams, IAccessUser user, ref DataSet returnData)
        {
            Result result = Result.Success;
            try
            {
                // The user's provider from GetProvider() is used here. LoadHolidays uses
                // UsersDefaultProvider, which may differ.
                result += DataServices.ExecSQL(user.GetProvider(), query, executeParams, out returnData);
            }
            catch (Exception ex)
            {
                // Turns any exception into an error Result, so callers must test the Result and
                // never see the exception.
                result += new Result(0L, Core.ResultSeverity.Error, ex);
            }
            return result;
        }

        /// <summary>
        /// Overload function of Execute Non Select Query. When no DBParameterCollection is passed,
        /// this (Parent) method will be called, else do the original, which will go to the
        /// method with the signature has DBParameterCollection as argument
        /// Example of non insert query: Update, Delete, Create Table, Create Index. e.t.c
        /// </summary>
        /// <param name="query">String - The SQL statement to execute</param>
        /// <param name="user">IAccessUser - The access user in context.</param>
        /// <returns>Result</returns>
        public static Result ExecuteNonSelectQuery(string query, IAccessUser user)
        {
            return ExecuteNonSelectQuery(query, null, user);
        }

        public static Result ExecuteNonSelectQuery(string query, DBParameterCollection executeParams, IAccessUser user)
        {
            var stmt = new DBStmtAndAll(query, executeParams, DBStatementType.DML);
            int rowsAffected;
            return ExecuteNonSelectQuery(stmt, user, out rowsAffected);
        }

        public static Result ExecuteNonSelectQuery(string query, DBParameterCollection executeParams, IAccessUser user, out int rowsAffected)
        {
            var stmt = new DBStmtAndAll(query, executeParams, DBStatementType.DML);
            return ExecuteNonSelectQuery(stmt, user, out rowsAffected);
        }

        public static Result ExecuteNonSelectQuery(DBStmtAndAll stmt, IAccessUser user)
        {
            int rowsAffected;
            return ExecuteNonSelectQuery(stmt, user, out rowsAffected);
        }

        public static Result ExecuteNonSelectQuery(DBStmtAndAll stmt, IAccessUser user, out int rowsAffected)
        {
            var result = Result.Success;
            // Reset before the call, so the out value is 0 when execution throws.
            rowsAffected = 0;

            try
            {
                result += DataServices.ExecSqlNonSelect(user.GetProvider(), stmt, ref rowsAffected);
            }
            catch (Exception ex)
            {
                result += new Result(0L, ResultSeverity.Error, ex);
            }
            return result;
        }

        /// <summary>
        /// Executes a SQL statement which returns a single scalar value.
        /// </summary>
        /// <param name="user">AccessUser that has privledges to execute this database call.</param>
        /// <param name="primaryKey"> </param>
        /// <returns>Result with IsSuccess status</returns>
        public static Result GetPrimaryKey(IAccessUser user, ref int primaryKey)
        {
            // SCOPE_IDENTITY() is SQL Server specific and gives the identity value created in the
            // current scope. It only works on a connection that has just run the insert.
            string query = " SELECT SCOPE_IDENTITY() ";
            return GetPrimaryKey(query, user, ref primaryKey);
        }

        /// <summary>
        /// Retrives the SQL statement to get the unique ID of the affected row,
        /// when make an insert call on Oracle.
        /// </summary>
        /// <param name="tableName">The table under perform insert operation into.</param>
        /// <param name="user">AccessUser that has privledges to execute this database call.</param>
        /// <param name="primaryKey">The newly inserted ID</param>
        /// <returns>Result with IsSuccess status</returns>
        public static Result GetOraclePrimaryKey(string tableName, IAccessUser user, ref int primaryKey)
        {
            string query = GetOracleSequenceNextValSql("Billing", tableName);
            return GetPrimaryKey(query, user, ref primaryKey);
        }

        /// <summary>
        /// Retrives the SQL statement to get the unique ID of the affected row,
        /// when make an insert call on Oracle.
        /// </summary>
        /// <param name="schemaName">The schema name the table under perform insert operation belongs to.</param>
        /// <param name="tableName">The table under perform insert operation into.</param>
        /// <param name="user">AccessUser that has privledges to execute this database call.</param>
        /// <param name="primaryKey">The newly inserted ID</param>
        /// <returns>Result with IsSuccess status</returns>
        public static Result GetOraclePrimaryKey(string schemaName, string tableName, IAccessUser user, ref int primaryKey)
        {
            string query = GetOracleSequenceNextValSql(schemaName, tableName);
            return GetPrimaryKey(query, user, ref primaryKey);
        }

        /// <summary>
        /// Get the sequence that is used for the specified table.
        /// </summary>
        /// <param name="schemaName"> </param>
        /// <param name="tableName"> </param>
        /// <returns></returns>
        public static string GetOracleSequenceName(string schemaName, string tableName)
        {
            // Sequences are named by convention: the schema, then ZEQ_ and the table name.
            // Example: Billing and Fee give Billing.ZEQ_Fee.
            return schemaName + ".ZEQ_" + tableName;
        }

        /// <summary>
        /// Get the sql that is used to retrieve the next sequence.
        /// </summary>
        /// <param name="schemaName"> </param>
        /// <param name="tableName"> </param>
        /// <returns></returns>
        /// <example>
        /// SELECT Business.ZEQ_Business.NEXTVAL FROM DUAL
        /// </example>
        public static string GetOracleSequenceNextValSql(string schemaName, string tableName)
        {
            return " SELECT " + GetOracleSequenceName(schemaName, tableName) + ".NEXTVAL AS ID from DUAL";
        }

        /// <summary>
        /// Executes a SQL statement and returns a single primary key.
        /// </summary>
        /// <param name="query">String - Contains the select statement.</param>
        /// <param name="user"> </param>
        /// <param name="primaryKey"> </param>
        /// <returns>Result with IsSuccess status</returns>

        public static Result GetKeyBySQLQuery(string query, IAccessUser user, ref int primaryKey)
        {
            return GetPrimaryKey(query, user, ref primaryKey);
        }

        /// <summary>
        /// Any key of zero or below is treated as an error, including when the query returns null
        /// and the value passed in was not positive.
        /// </summary>
        private static Result GetPrimaryKey(string query, IAccessUser user, ref int primaryKey)
        {
            var result = Result.Success;
            try
            {
                object value;
                result += user.GetProvider().ExecuteAScalarCall(query, out value);

                // On null, primaryKey keeps whatever value the caller passed in.
                if (value != null)
                {
                    primaryKey = Converter.CastToInt(value);
                }

                if (primaryKey <= 0)
                {
                    result += new Result(typeof(DatabaseOperations), 2519982, ResultSeverity.Error,
                        " Primary key is zero. " +
                        "ExecuteQuery failed in GetPrimaryKey(string, AccessUser, int)." +
                        " StackTrace=" + Environment.StackTrace + " SQL Query :=" + query);
                }

                // Adds a second error holding the SQL and stack trace when the scalar call failed
                // or the key check above failed.
                if (!result.IsSuccess)
                {
                    result += new Result(typeof(DatabaseOperations), 2519982, ResultSeverity.Error,
                        " ExecuteQuery failed in GetPrimaryKey(string, AccessUser, int)." +
                        result.Description + " StackTrace=" + Environment.StackTrace
                        + " SQL Query :=" + query);
                }
            }
            catch (Exception ex)
            {
                result += new Result(typeof(DatabaseOperations), 2519999, ResultSeverity.Error,
                    "Exception occurred in GetPrimaryKey(string, AccessUser, int):" + ex.ToString()
                    + " StackTrace=" + Environment.StackTrace + " SQL Query=" + query, ex);
            }
            return result;
        }

        /// <summary>
        /// Executes a SQL statement and returns a single primary key,
        /// using the same connection.
        /// </summary>
        /// <param name="builder">ISQLBuilder with a SQL to execute in the premises of ITableData</param>
        /// <param name="accessUser">IAccessUser</param>
        /// <param name="primaryKeys">The newly inserted ID</param>
        /// <returns>Result with IsSuccess status</returns>
        public static Result ExecuteAndGetPrimaryKey(ITableInfoSqlBuilder builder, IAccessUser accessUser, out IEnumerable<int> primaryKeys)
        {
            // Starts as an empty array so callers can enumerate the keys even when the engine
            // cannot be obtained.
            primaryKeys = new int[] { };

            Core.Data.Engine.IDataEngine engine;
            Result result = DataFactory.GetInstance().GetEngine(accessUser.GetProvider(), out engine);

            if (result.IsSuccess)
            {
                DBStmtAndAll[] commands = builder.CreateCommand();
                // Only a single command is allowed, so the keys returned belong to one insert
                // statement.
                if (commands.Length > 1)
                {
                    result += new Result(0L, Core.ResultSeverity.Error, "Too many commands were returned from the InsertBuilder");
                }
                else
                {
                    result += engine.InsertAndReturnKeys(commands, builder.IdentityParameterName, out primaryKeys);
                }
            }

            return result;
        }

#region Deprecated
        /// <summary>
        /// Executes a SQL statement and returns a single primary key,
        /// using the same connection.
        /// </summary>
        /// <param name="sqlQuery">String - The SQL statement to execute</param>
        /// <param name="executeParams">DBParameterCollection - Parameters that needed to be parsed into the SQL statement</param>
        /// <param name="accessUser">IAccessUser - The access user in context.</param>
        /// <param name="primaryKey">The newly inserted ID</param>
        /// <returns>Result with IsSuccess status</returns>
        [Obsolete("Use an ISqlBuilder and call ExecuteAndGetPrimaryKey()")]
        public static Result ExecuteNonSelectAndGetPrimaryKey(string sqlQuery, DBParameterCollection executeParams, IAccessUser accessUser, ref int primaryKey)
        {
            Result result = Result.Success;
            try
            {
                DataSet dsResultSet;
                result += DataServices.ExecSQL(accessUser.GetProvider(), sqlQuery, executeParams, out dsResultSet);

                if (result.IsSuccess)
                {
                    if (dsResultSet != null
                        && dsResultSet.Tables.Count > 0
                        && dsResultSet.Tables[0].Rows.Count > 0)
                    {
                        //Implicit assumption - The SQL query is supposed to return a single value
                        primaryKey = Converter.CastToInt(dsResultSet.Tables[0].Rows[0][0]);
                    }
                    else
                    {
                        result += new Result(typeof(DatabaseOperations), 2519982, ResultSeverity.Error,
                            "Unable to get the primary key in ExecuteSelectQuery(). "
                                + Converter.ResultToString(result));
                    }
                }
                else
                {
                    result += new Result(typeof(DatabaseOperations), 2519982, ResultSeverity.Error,
                        "SQL query failed in ExecuteSelectQuery(). "
                            + Converter.ResultToString(result));
                }
            }
            catch (Exception ex)
            {
                result += new Result(typeof(DatabaseOperations), 2519999, ResultSeverity.Error,
                    "Exception occurred in ExecuteSelectQuery()."
                        + ex.ToString() + " StackTrace=" + Environment.StackTrace, ex);
            }
            return result;
        }

        /// <summary>
        /// Executes a SQL statement and returns a single primary key,
        /// using the same connection.
        /// </summary>
        /// <param name="sqlQuery">String - The SQL statement to execute</param>
        /// <param name="executeParams">DBParameterCollection - Parameters that needed to be parsed into the SQL statement</param>
        /// <param name="accessUser">IAccessUser - The access user in context.</param>
        /// <param name="primaryKey">The newly inserted ID</param>
        /// <returns>Result with IsSuccess status</returns>
        [Obsolete("Use an ISqlBuilder and call ExecuteAndGetPrimaryKey()")]
        public static Result ExecuteNonSelectAndGetPrimaryKey(string sqlQuery, DBParameterCollection executeParams, IAccessUser accessUser, ref long primaryKey)
        {
            Result result = Result.Success;
            try
            {
                DataSet dsResultSet;
                result += DataServices.ExecSQL(accessUser.GetProvider(), sqlQuery, executeParams, out dsResultSet);

                if (result.IsSuccess)
                {
                    if (dsResultSet != null
                        && dsResultSet.Tables.Count > 0
                        && dsResultSet.Tables[0].Rows.Count > 0)
                    {
                        //Implicit assumption - The SQL query is supposed to return a single value
                        primaryKey = Converter.ConvertToInt64(dsResultSet.Tables[0].Rows[0][0]);
                    }
                    else
                    {
                        result += new Result(typeof(DatabaseOperations), 2519982, ResultSeverity.Error,
                            "Unable to get the primary key in ExecuteSelectQuery(). "
                                + Converter.ResultToString(result));
                    }
                }
                else
                {
                    result += new Result(typeof(DatabaseOperations), 2519982, ResultSeverity.Error,
                        "SQL query failed in ExecuteSelectQuery(). "
                            + Converter.ResultToString(result));
                }
            }
            catch (Exception ex)
            {
                result += new Result(typeof(DatabaseOperations), 2519999, ResultSeverity.Error,
                    "Exception occurred in ExecuteSelectQuery()."
                        + ex.ToString() + " StackTrace=" + Environment.StackTrace, ex);
            }
            return result;
        }
#endregion
    }
}
