using Welririx.Core;
using System;
using Welririx.Core.Logging;
using Welririx.Core.Logging.Appender;
using Welririx.Core.Logging.Layout;
using System.IO;
using System.Web.Hosting;
using Welririx.Core.BatchProcessing;
using System.Data;
using System.Text;
using Welririx.Core.Data;
using Welririx.Core.Security ;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data.Paging;

namespace Welririx.Billing.BillingCommon
{
    /// <summary>
    /// ProcessLog class records Billing Batch process progress and results.
    /// To store log in database, process logs are recorded for each Billing entity (i.e. Finance, Supply, ...)
    /// To store log in file, process logs are recorded for the whole billing run. 
    /// Billing entity named logger and billingrun logger share the same underlying logger. 
    /// </summary>
    public static class ProcessLog
    {
        /// <summary>
        /// Guards the lazy creation of both loggers, so each logger gets its file appender added
        /// only once even if several threads ask for it at the same time.
        /// </summary>
        static readonly object _loggerSync = new object();

        static ILog _billingLog;
        static ILog _billRunLog;

        /// <summary>
        /// For logging Billing Run progress and results in log file
        /// </summary>
        public static ILog BillRunLog
        {
            get
            {
                // The first check avoids taking the lock once the logger exists. The second check
                // inside the lock stops a thread that waited on the lock from creating a second
                // logger.
                if (_billRunLog == null)
                {
                    lock (_loggerSync)
                    {
                        if (_billRunLog == null)
                            _billRunLog = CreateLogger("Welririx.Billing.BillRun", "BillingRunEvents.txt");
                    }
                }

                return _billRunLog;
            }
        }


        /// <summary>
        /// For logging billing entity progress and results in database
        /// </summary>
        public static ILog BillingLog
        {
            // Same double-checked creation as BillRunLog. It shares the one lock object, so
            // creating one logger briefly blocks creation of the other.
            get
            {
                if (_billingLog == null)
                {
                    lock (_loggerSync)
                    {
                        if (_billingLog == null)
                            _billingLog = CreateLogger("Welririx.Billing", "BillingBatchProcessLog.txt");
                    }
                }

                return _billingLog;
            }
        }

        /// <summary>
        /// Default log for logging progress and results
        /// </summary>
        public static ILog DefaultLog
        {
            get
            {
                // Inside ASP.NET the server application log is used. Batch processes outside
                // ASP.NET write to the billing log file instead.
                return IsAspNetHostedProcess() ? ServerApplication.Log : BillingLog;
            }
        }

        /// <summary>
        /// Whether the current process is an ASP.NET hosted process
        /// </summary>
        /// <returns></returns>
        public static bool IsAspNetHostedProcess()
        {
            // Any exception while reading the hosting state is treated as "not hosted", so callers
            // always get a boolean and never an exception.
            try
            {
                // ReSharper disable once ConvertIdToSingletonPropertyCheck
                return HostingEnvironment.IsHosted;
            }
            catch (System.Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Files are placed in the same directory as the configured LogDestinationFile, under the
        /// given file name, and roll over by date. If that path has no directory, the logger is
        /// returned with no file appender and no level change.
        /// </summary>
        static ILog CreateLogger(string loggerName, string fileName)
        {
            var logger = LogService.GetLogger(loggerName);
            var fileAppender = new RollingFileAppender();
            var fileInfo = new FileInfo(ServerApplication.SysConfig.LogDestinationFile);
            var directory = fileInfo.Directory;

            if (directory != null)
            {
                fileAppender.FileName = Path.Combine(directory.FullName, fileName);
                fileAppender.RollingStyle = RollingFileAppender.RollingMode.Date;
                fileAppender.Layout = new ResultLayout();

                // SysConfig understands LogMinSeverity values but Logger needs to converted to LogLevel (Info / Debug ...) to control the logging output.
                var defaultLogger = (Logger.DefaultLogger) logger.Logger;
                // The cast requires LogService to return loggers backed by Logger.DefaultLogger.
                // Any other implementation makes this line throw InvalidCastException.
                defaultLogger.LogLevel = Result.GetLevel(ServerApplication.SysConfig.LogMinSeverity);
                // Adds an appender each time it runs for a logger. The lazy properties above are
                // what keep this to once per logger name.
                defaultLogger.AddAppender(fileAppender);
            }

            return logger;
        }

        /// <summary>
        /// Save a bad result in batch process log database table for the specified object and account
        /// </summary>
        /// <param name="accountKey">account key, to be saved in the BatchProcessingLog.ENTITYKEY column</param>
        /// <param name="description">description to be saved in the BatchProcessingLog.ERRORMESSAGE column</param>
        /// <param name="objectEntity">Object instance, to be saved in the BatchProcessingLog.OBJECTNAME column</param>
        /// <param name="processKey">Process key associated with the batch process, e.g. BillingBatchProcessKey. It is part of BatchProcessingLog primary key</param>
        /// <param name="user"></param>
        /// <param name="processType"></param>
        /// <param name="scheduleKey"></param>
        /// <returns>Success or failure result</returns>
        public static Result Save(int accountKey, string description, object objectEntity, int processKey, IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
        {
            // The object must not be null: a non-component falls back to ToString(), which throws
            // on null.
            var component = objectEntity as IComponent;

            // If this object is a IComponent, use its MonikerName for the BatchProcessingLog table
            string name = component != null ? component.MonikerName : objectEntity.ToString();

            return Save(accountKey, description, name, processKey, user, processType, scheduleKey);
        }

        /// <summary>
        /// Save a bad result in batch process log database table for the specified object and account
        /// </summary>
        /// <param name="accountKey">account key, to be saved in the BatchProcessingLog.ENTITYKEY column</param>
        /// <param name="badResult">description to be saved in the BatchProcessingLog.ERRORMESSAGE column</param>
        /// <param name="objectEntity">Object instance, to be saved in the BatchProcessingLog.OBJECTNAME column</param>
        /// <param name="processKey">Process key associated with the batch process, e.g. BillingBatchProcessKey. It is part of BatchProcessingLog primary key</param>
        /// <param name="user"></param>
        /// <param name="processType"></param>
        /// <param name="scheduleKey"></param>
        /// <returns>Success or failure result</returns>
        public static Result Save(int accountKey, Result badResult, object objectEntity, int processKey, IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
        {
            var component = objectEntity as IComponent;

            // If this object is a IComponent, use its MonikerName for the BatchProcessingLog table
            string name = component != null ? component.MonikerName : objectEntity.ToString();

            return Save(accountKey, Converter.ResultToString(badResult), name, processKey, user, processType, scheduleKey);
        }

        /// <summary>
        /// Save a bad result in batch process log database table for the specified object and account
        /// </summary>
        /// <param name="accountKey">account key, to be saved in the BatchProcessingLog.ENTITYKEY column</param>
        /// <param name="badResult">description to be saved in the BatchProcessingLog.ERRORMESSAGE column</param>
        /// <param name="objectName">Object name, to be saved in the BatchProcessingLog.OBJECTNAME column</param>
        /// <param name="processKey">Process key associated with the batch process, e.g. BillingBatchProcessKey. It is part of BatchProcessingLog primary key</param>
        /// <param name="user"></param>
        /// <param name="processType"></param>
        /// <param name="scheduleKey"></param>
        /// <returns>Success or failure result</returns>
        public static Result Save(int accountKey, Result badResult, string objectName, int processKey, IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
        {
            return Save(accountKey, Converter.ResultToString(badResult), objectName, processKey, user, processType, scheduleKey);
        }

        /// <summary>
        /// Save a bad result in batch process log database table for the specified object and account
        /// </summary>
        /// <param name="accountKey">account key, to be saved in the BatchProcessingLog.ENTITYKEY column</param>
        /// <param name="description">description to be saved in the BatchProcessingLog.ERRORMESSAGE column</param>
        /// <param name="objectName">Object name, to be saved in the BatchProcessingLog.OBJECTNAME column</param>
        /// <param name="processKey">Process key associated with the batch process, e.g. BillingBatchProcessKey. It is part of BatchProcessingLog primary key</param>
        /// <param name="user"></param>
        /// <param name="processType"></param>
        /// <param name="scheduleKey"></param>
        /// <returns>Success or failure result</returns>
        public static Result Save(int accountKey, string description, string objectName, int processKey, IAccessUser user, UserExceptionProcessType processType, int scheduleKey)
        {
            // Every overload ends up here. The description must not be null, because its Length is
            // read.
            Result result = Result.Success;

            var statement = new StringBuilder();

            var param = new DBParameterCollection();

            // ErrorMessage keeps the full text. ErrorMessage_Search holds at most the first 2000
            // characters, for example 2500 characters are cut to 2000, while 1500 characters are
            // stored unchanged.
            var errorMessageSearch = description.Length > 2000 ? description.Substring(0, 2000) : description;

            // On Oracle the key is fetched before the insert and written explicitly. On other
            // vendors the key column is left out of the statement and the database supplies it.
            if (user.GetProvider().PlatformVendor == PlatformVendor.Oracle)
            {
                int key = NullDefault.IntDefault;
                result += DatabaseOperations.GetOraclePrimaryKey("Core_BatchProcessing", "BatchProcessingLog", user, ref key);
                if (result.IsSuccess)
                    param.Add(new DBParameter("@ProcessLogKey", key, DbType.Int32));
            }

            param.Add(new DBParameter("@ProcessKey", processKey, DbType.Int32));
            param.Add(new DBParameter("@ProcessType", processType, DbType.Int32));
            param.Add(new DBParameter("@ObjectName", objectName, DbType.String));
            param.Add(new DBParameter("@ErrorMessage", description, DbType.String));
            param.Add(new DBParameter("@ErrorMessage_Search", errorMessageSearch, DbType.String));            
            param.Add(new DBParameter("@EntityKey", accountKey, DbType.Int32));
            param.Add(new DBParameter("@ScheduleKey", scheduleKey, DbType.Int32));

            statement.Append(" INSERT INTO Core_BatchProcessing.BatchProcessingLog (");
            // The vendor test is repeated for the column list and for the value list. Both must
            // stay in step, so that BatchProcessingLogKey lines up with @ProcessLogKey.
            if (user.GetProvider().PlatformVendor == PlatformVendor.Oracle)
            {
                statement.Append("BatchProcessingLogKey, ");
            }
            statement.Append("ProcessKey,ProcessType,ObjectName,ErrorMessage,ErrorMessage_Search,EntityKey,ScheduleKey)");
            statement.Append(" VALUES(");
            if (user.GetProvider().PlatformVendor == PlatformVendor.Oracle)
            {
                statement.Append("@ProcessLogKey,");
            }
            statement.Append("@ProcessKey,@ProcessType,@ObjectName,@ErrorMessage,@ErrorMessage_Search,@EntityKey,@ScheduleKey)");

            // Any failure, including a failed Oracle key lookup gathered above, is turned into a
            // ResultException. A returned Result therefore always reports success.
            result += DatabaseOperations.ExecuteNonSelectQuery(statement.ToString(), param, user);

            if (result.HasFailed)
                throw new ResultException(result);

            return result;
        }

        /// <summary>
        /// Write the specified result to the underlying logging system.
        /// </summary>
        /// <param name="source">Source code that is producing this message</param>
        /// <param name="resultToLog"></param>
        public static void Publish(object source, Result resultToLog)
        {
            Publish(source, Converter.ResultToString(resultToLog));
        }


        /// <summary>
        /// Write the specified description to the underlying logging system.
        /// </summary>
        /// <param name="source">Source code that is producing this message</param>
        /// <param name="description"></param>
        public static void Publish(object source, string description)
        {
            Publish(DefaultLog, source, description);
        }

        /// <summary>
        /// Write the specified result to the underlying logging system.
        /// </summary>
        /// <param name="callerClassName">Caller class name</param>
        /// <param name="resultToLog"></param>
        public static void Publish(string callerClassName, Result resultToLog)
        {
            Publish(DefaultLog, callerClassName, Converter.ResultToString(resultToLog));
        }

        /// <summary>
        /// Write the specified description to the underlying logging system.
        /// </summary>
        /// <param name="callerClassName">Caller class name</param>
        /// <param name="description"></param>
        public static void Publish(string callerClassName, string description)
        {
            Publish(DefaultLog, callerClassName, description);
        }

        /// <summary>
        /// Write the specified description to the underlying logging system using the specified Logger.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="source">Source code that is producing this message</param>
        /// <param name="description"></param>
        public static void Publish(ILog logger, object source, string description)
        {
            // The source must not be null, because a non-component falls back to ToString().
            var component = source as IComponent;

            // If this object is a IComponent, use its MonikerName as the caller name
            string name = component != null ? component.MonikerName : source.ToString();

            Publish(logger, name, description);
        }

        /// <summary>
        /// Write the specified description to the underlying logging system using the specified Logger.
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="callerClassName">Source code that is producing this message</param>
        /// <param name="description"></param>
        public static void Publish(ILog logger, string callerClassName, string description)
        {
            // Produces text such as " <BillingFinance>: message", with a leading space and the
            // caller name in angle brackets.
            string message = String.Join("", " <", callerClassName, ">: ", description);

            // Every published message is written at Warn level, whatever its content. It is
            // filtered by the level set in CreateLogger.
            logger.Warn(message);
        }

        /// <summary>
        /// Load user exceptions from BatchProcessingLog table for the given process (e.g billing finance key)
        /// </summary>
        /// <param name="processKey"></param>
        /// <param name="processType"></param>
        /// <param name="accessUser"></param>
        /// <returns></returns>
        public static DataTable LoadUserExceptions(int processKey, UserExceptionProcessType processType, IAccessUser accessUser)
        {
            // Returns a table with the fixed columns below. When the collection component cannot
            // be created, the table comes back with no rows and no exception is raised.
            Result result = Result.Success;


            var userExceptions = new DataTable();

            // Column order here must match the value order in the Rows.Add call in
            // LoadUserExceptionDataTable, because rows are added by position.
            userExceptions.Columns.Add(new DataColumn("gcUserExceptionKey", typeof (int)));
            userExceptions.Columns.Add(new DataColumn("gcAccountKey", typeof (int)));
            userExceptions.Columns.Add(new DataColumn("gcAccountNumber", typeof (string)));
            userExceptions.Columns.Add(new DataColumn("gcProcess", typeof (int)));
            userExceptions.Columns.Add(new DataColumn("gcUserExceptionCode", typeof (string)));
            userExceptions.Columns.Add(new DataColumn("gcUserExceptionDescription", typeof (string)));
            userExceptions.Columns.Add(new DataColumn("gcSeverityLevel", typeof (string)));

            var userExceptionCollection = ServerApplication.NewComponent<IUserExceptionCollection>(accessUser);

            if (null != userExceptionCollection)
            {
                // Set before LoadExceptions, so the record limit applies to this load.
                userExceptionCollection.MaxCollectionRecords = 0;
                result += userExceptionCollection.LoadExceptions(processKey, processType);

                if (result.IsSuccess)
                    result += LoadUserExceptionDataTable(userExceptions, userExceptionCollection, accessUser);
            }
            
            if (result.HasFailed)
                throw new ResultException(result);

            return userExceptions;
        }

        /// <summary>
        /// One account component is reused for every exception by resetting AccountKey before each
        /// LoadByKey.
        /// </summary>
        static Result LoadUserExceptionDataTable(DataTable userExceptions, IUserExceptionCollection userExceptionCollection, IAccessUser accessUser)
        {
            Result result = Result.Success;

            IAccount account = ServerApplication.NewComponent<IAccount>(accessUser);

            if (null != account)
            {
                Result accountResult = Result.Success;

                foreach (IUserException exception in userExceptionCollection)
                {
                    account.AccountKey = exception.Account;
                    // Each account load is judged on its own.
                    accountResult = account.LoadByKey();

                    // Stops at the first account that fails to load; the failure is then raised
                    // as a ResultException below. An account that is not found is listed without
                    // a number.
                    if (!accountResult.IsSuccess) break;

                    userExceptions.Rows.Add(
                        exception.UserExceptionKey,
                        account.AccountKey,
                        accountResult.IsNoDataFound ? string.Empty : account.Number,
                        exception.BatchProcessException.Process,
                        exception.BatchProcessException.UserExceptionCode.Code,
                        exception.BatchProcessException.UserExceptionCode.Description,
                        exception.BatchProcessException.SeverityLevel
                        );
                }

                result += accountResult;
            }

            if (result.HasFailed)
                throw new ResultException(result);

            return result;
        }


        /// <summary>
        /// Load system exceptions from BatchProcessingLog table for the given process (e.g billing finance key)
        /// </summary>
        /// <param name="processKey"></param>
        /// <param name="processType"></param>
        /// <param name="accessUser"></param>
        /// <returns></returns>
        public static IBatchProcessingLogCollection LoadSystemExceptions(int processKey, UserExceptionProcessType processType, IAccessUser accessUser)
        {
            // Returns null, without an exception, when the collection component cannot be created.
            Result result = Result.Success;

            var systemExceptions = ServerApplication.NewComponent<IBatchProcessingLogCollection>(accessUser);

            if (null != systemExceptions)
                result += systemExceptions.LoadSystemExceptions(processKey, processType);


            if (result.HasFailed)
                throw new ResultException(result);

            return systemExceptions;
        }

        /// <summary>
        /// Get pager of system exceptions for the given process (e.g billing finance key)
        /// </summary>
        /// <param name="processKey"></param>
        /// <param name="processType"></param>
        /// <returns></returns>
        public static FreeFormPager GetSystemExceptions(int processKey, UserExceptionProcessType processType)
        {
            //
            // Load Summary rows from database
            //
            var columns = @" SELECT BATCHPROCESSINGLOG.BATCHPROCESSINGLOGKEY, BATCHPROCESSINGLOG.ADDBY, BATCHPROCESSINGLOG.ADDDTTM, BATCHPROCESSINGLOG.ENTITYKEY, BATCHPROCESSINGLOG.ERRORMESSAGE, 
BATCHPROCESSINGLOG.ERRORMESSAGE_SEARCH, BATCHPROCESSINGLOG.OBJECTNAME";

            // The table alias keeps the select list and the where clause valid as written. The
            // pager builds the paged query from these four parts.
            var fromTables = @" FROM CORE_BATCHPROCESSING.BATCHPROCESSINGLOG BATCHPROCESSINGLOG";

            var whereClause = @" BATCHPROCESSINGLOG.PROCESSKEY = @PROCESSKEY AND BATCHPROCESSINGLOG.PROCESSTYPE = @PROCESSTYPE";

            // Ordering by the key gives a stable order, so pages do not overlap or skip rows
            // between requests.
            var orderByStatement = @" ORDER BY BATCHPROCESSINGLOG.BATCHPROCESSINGLOGKEY";

            // Create an object which controls paging
            var pager = new FreeFormPager(columns, fromTables, whereClause, orderByStatement, UserSecurityService.CurrentUser.GetProvider());

            pager.Params.Add(new DBParameter("@PROCESSKEY", processKey, DbType.Int32));
            // The enum is passed as its integer value to match the integer PROCESSTYPE column.
            pager.Params.Add(new DBParameter("@PROCESSTYPE", (int)processType, DbType.Int32));

            return pager;
        }

        /// <summary>
        /// Get system exceptions count for the given process (e.g billing finance key)
        /// </summary>
        /// <param name="processKey"></param>
        /// <param name="processType"></param>
        /// <param name="accessUser"></param>
        /// <returns></returns>
        public static int GetSystemExceptionsCount(int processKey, UserExceptionProcessType processType, IAccessUser accessUser)
        {
            Result result = Result.Success;

            var systemExceptions = ServerApplication.NewComponent<IBatchProcessingLogCollection>(accessUser);

            if (null != systemExceptions)
                result += systemExceptions.LoadSystemExceptions(processKey, processType);

            if (result.HasFailed)
                throw new ResultException(result);

            // Counts the records loaded by LoadSystemExceptions for this process key and type.
            return systemExceptions.GetTotalCount();
        }

        /// <summary>
        /// Delete logs of specified process key
        /// </summary>
        /// <param name="processKey"></param>
        /// <param name="processType"></param>
        /// <param name="accessUser"></param>
        /// <returns></returns>
        public static Result Delete(int processKey, UserExceptionProcessType processType, IAccessUser accessUser)
        {
            // Removes every log row for the process key and type. Unlike Save, a failure is
            // returned in the Result and not thrown.
            Result result = Result.Success;

            var query = " DELETE FROM Core_BatchProcessing.BatchProcessingLog WHERE ProcessKey=@processKey and PROCESSTYPE=@PROCESSTYPE ";

            var param = new DBParameterCollection();
            param.Add(new DBParameter("@processKey", processKey, DbType.Int32));
            param.Add(new DBParameter("@PROCESSTYPE", (int)processType, DbType.Int32));

            result += DatabaseOperations.ExecuteNonSelectQuery(query, param, accessUser);

            return result;
        }

        /// <summary>
        /// Get user exceptions count for the given process (e.g billing finance key)
        /// </summary>
        /// <param name="processKey"></param>
        /// <param name="processType"></param>
        /// <param name="accessUser"></param>
        /// <returns></returns>
        public static int GetUserExceptionsCount(int processKey, UserExceptionProcessType processType, IAccessUser accessUser)
        {
            // Builds the full table only to count it. The count matches the rows added, which may
            // be fewer than the stored exceptions when an account load stops the loop. Load
            // failures surface as a ResultException.
            DataTable userExceptions = LoadUserExceptions(processKey, processType, accessUser);

            return userExceptions.Rows.Count;
        }

        /// <summary>
        /// Load TaskLog from database for the given schedulekey
        /// </summary>
        /// <param name="scheduleKey"></param>
        /// <param name="accessUser"></param>
        /// <returns></returns>
        public static ITaskLogCollection LoadBatchManagerLog(int scheduleKey, IAccessUser accessUser)
        {
            Result result = Result.Success;

            var taskLogCollection = ServerApplication.NewComponent<ITaskLogCollection>(accessUser);

            // Returns null, without an exception, when the task log component cannot be created.
            if (null != taskLogCollection)
                result += taskLogCollection.LoadTaskLogs(scheduleKey);

            if (result.HasFailed)
                throw new ResultException(result);

            return taskLogCollection;
        }

    }
}
