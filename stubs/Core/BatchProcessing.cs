// Stand-in for the Welririx.Core framework (not the real one): batch processing support. The
// schedules, task logs, user exceptions and batch servers are rows of the tables in
// src/Schema/05-batch.sql; the batch-manager settings come from the settings file Billing.settings
// shipped next to the program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Data;

namespace Welririx.Core.BatchProcessing
{
    public enum UserExceptionProcessType
    {
        Billing = 1,
        Penalties = 2
    }

    public enum BatchTaskStatus
    {
        Idle,
        Run,
        Halted
    }

    public interface ISchedule
    {
        int ScheduleKey { get; set; }
        Result LoadByKey();
        BatchTaskStatus TaskStatus { get; }
    }

    /// <summary>A scheduled batch task and its status.</summary>
    public class Schedule : Component, ISchedule
    {
        public Schedule() : base("Core_BatchProcessing.Schedule", "ScheduleKey") { }

        public int ScheduleKey { get { return Get<int>("ScheduleKey"); } set { this["ScheduleKey"] = value; } }
        public BatchTaskStatus TaskStatus { get { return Get<BatchTaskStatus>("TaskStatus"); } set { this["TaskStatus"] = (int)value; } }
    }

    /// <summary>Stands in for the batch server: halting a task records it as halted.</summary>
    public static class BatchManagerProxy
    {
        /// <summary>Throws a ResultException when the status cannot be written.</summary>
        public static void HaltWelririxBatchTask(ISchedule schedule)
        {
            var task = (Schedule)schedule;
            task.TaskStatus = BatchTaskStatus.Halted;
            task.Update().Assert();
        }
    }

    public interface IBatchProcessExceptionCollection
    {
        ComponentBatchFlags BatchFlags { get; set; }
        Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime runDate);
    }

    /// <summary>The exception codes set up for one batch process.</summary>
    public class BatchProcessExceptionCollection : ComponentCollection<BatchProcessException>, IBatchProcessExceptionCollection
    {
        /// <summary>
        /// The codes of the process (a bill type key for penalties) in force on the run date; no
        /// such code gives a NoDataFound result.
        /// </summary>
        public Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime runDate)
        {
            var result = LoadBySql("SELECT * FROM Core_BatchProcessing.BatchProcessException WHERE Process = @Process AND ProcessType = @ProcessType"
                + " AND EffectiveDate <= @RunDate AND (ExpireDate IS NULL OR ExpireDate >= @RunDate) ORDER BY BatchProcessExceptionKey",
                new DBParameterCollection
                {
                    new DBParameter("@Process", billTypeKey, DbType.Int32),
                    new DBParameter("@ProcessType", (int)processType, DbType.Int32),
                    new DBParameter("@RunDate", runDate, DbType.DateTime)
                });
            if (result.IsSuccess && Count == 0)
                result += Result.NoDataFound(this, "No user exception codes for process " + billTypeKey + " (" + processType + ")");
            return result;
        }
    }

    public interface IUserExceptionCollection : IEnumerable
    {
        int MaxCollectionRecords { get; set; }
        Result LoadExceptions(int processKey, UserExceptionProcessType processType);
    }

    /// <summary>The accounts held back from a batch process by a user exception.</summary>
    public class UserExceptionCollection : ComponentCollection<UserException>, IUserExceptionCollection
    {
        /// <summary>0 loads every record.</summary>
        public int MaxCollectionRecords { get { return MaxRecords; } set { MaxRecords = value; } }

        public Result LoadExceptions(int processKey, UserExceptionProcessType processType)
        {
            return LoadBySql("SELECT UserException.* FROM Core_BatchProcessing.UserException UserException"
                + " JOIN Core_BatchProcessing.BatchProcessException BatchProcessException ON BatchProcessException.BatchProcessExceptionKey = UserException.BatchProcessExceptionKey"
                + " WHERE BatchProcessException.Process = @Process AND BatchProcessException.ProcessType = @ProcessType ORDER BY UserException.UserExceptionKey",
                new DBParameterCollection
                {
                    new DBParameter("@Process", processKey, DbType.Int32),
                    new DBParameter("@ProcessType", (int)processType, DbType.Int32)
                });
        }
    }

    public interface IUserException
    {
        int UserExceptionKey { get; }
        int Account { get; }
        IBatchProcessException BatchProcessException { get; }
    }

    /// <summary>An account held back by an exception code of a process.</summary>
    public class UserException : Component, IUserException
    {
        public UserException() : base("Core_BatchProcessing.UserException", "UserExceptionKey") { }

        public int UserExceptionKey { get { return Get<int>("UserExceptionKey"); } }
        public int Account { get { return Get<int>("AccountKey"); } }
        public IBatchProcessException BatchProcessException { get { return Ref<IBatchProcessException>("BatchProcessExceptionKey"); } }
    }

    public interface IBatchProcessException
    {
        int Process { get; }
        IUserExceptionCode UserExceptionCode { get; }
        string SeverityLevel { get; }
    }

    /// <summary>An exception code set up for a process, with its severity.</summary>
    public class BatchProcessException : Component, IBatchProcessException
    {
        public BatchProcessException() : base("Core_BatchProcessing.BatchProcessException", "BatchProcessExceptionKey") { }

        public int Process { get { return Get<int>("Process"); } }
        public IUserExceptionCode UserExceptionCode { get { return Ref<IUserExceptionCode>("UserExceptionCodeKey"); } }
        public string SeverityLevel { get { return Get<string>("SeverityLevel"); } }
    }

    public interface IUserExceptionCode
    {
        string Code { get; }
        string Description { get; }
    }

    public class UserExceptionCode : Component, IUserExceptionCode
    {
        public UserExceptionCode() : base("Core_BatchProcessing.UserExceptionCode", "UserExceptionCodeKey") { }

        public string Code { get { return Get<string>("Code"); } }
        public string Description { get { return Get<string>("Description"); } }
    }

    public interface IBatchProcessingLogCollection
    {
        Result LoadSystemExceptions(int processKey, UserExceptionProcessType processType);
        int GetTotalCount();
    }

    /// <summary>The rows of Core_BatchProcessing.BatchProcessingLog of one process.</summary>
    public class BatchProcessingLogCollection : ComponentCollection<BatchProcessingLog>, IBatchProcessingLogCollection
    {
        public Result LoadSystemExceptions(int processKey, UserExceptionProcessType processType)
        {
            return LoadBySql("SELECT * FROM Core_BatchProcessing.BatchProcessingLog WHERE ProcessKey = @ProcessKey AND ProcessType = @ProcessType ORDER BY BatchProcessingLogKey",
                new DBParameterCollection
                {
                    new DBParameter("@ProcessKey", processKey, DbType.Int32),
                    new DBParameter("@ProcessType", (int)processType, DbType.Int32)
                });
        }

        public int GetTotalCount() { return Count; }
    }

    public class BatchProcessingLog : Component
    {
        public BatchProcessingLog() : base("Core_BatchProcessing.BatchProcessingLog", "BatchProcessingLogKey") { }
    }

    public interface ITaskLogCollection
    {
        Result LoadTaskLogs(int scheduleKey);
    }

    /// <summary>The log lines the batch server wrote for a scheduled task.</summary>
    public class TaskLogCollection : ComponentCollection<TaskLog>, ITaskLogCollection
    {
        public Result LoadTaskLogs(int scheduleKey)
        {
            return LoadBySql("SELECT * FROM Core_BatchProcessing.TaskLog WHERE ScheduleKey = @ScheduleKey ORDER BY TaskLogKey",
                new DBParameterCollection { new DBParameter("@ScheduleKey", scheduleKey, DbType.Int32) });
        }
    }

    public class TaskLog : Component
    {
        public TaskLog() : base("Core_BatchProcessing.TaskLog", "TaskLogKey") { }
    }
}

namespace Welririx.Core.Configuration
{
    using Welririx.Core.ConfigurationNew.Derived.Billing;

    /// <summary>
    /// Settings read from the file NAME.settings in the program's directory; only "Billing" is
    /// known.
    /// </summary>
    public class SettingsFileConfigContext : IConfigContext
    {
        public object GetConfig(string name)
        {
            if (name != "Billing") throw new ArgumentException("No settings named " + name);
            return new BillingConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".settings"));
        }
    }
}

namespace Welririx.Core.ConfigurationNew.Derived
{
    public class TypesConfigElement
    {
        private readonly List<TypeConfigElement> _types = new List<TypeConfigElement>();

        public IEnumerable Types { get { return _types; } }

        public void Add(TypeConfigElement type) { _types.Add(type); }
    }

    public class TypeConfigElement
    {
        public string ID { get; set; }
        public string Value { get; set; }
    }
}

namespace Welririx.Core.ConfigurationNew.Derived.BatchManager
{
    public interface IServer
    {
        string Name { get; }
        string Path { get; }
        int Port { get; }
        int ServerKey { get; }
    }

    /// <summary>A batch server: its name, install path and port.</summary>
    public class Server : Component, IServer
    {
        public Server() : base("Core_BatchProcessing.Server", "ServerKey") { }

        public string Name { get { return Get<string>("Name"); } }
        public string Path { get { return Get<string>("Path"); } }
        public int Port { get { return Get<int>("Port"); } }
        public int ServerKey { get { return Get<int>("ServerKey"); } }
    }

    public static class BatchManagerConfig
    {
        /// <summary>The server marked default (lowest key first); null when there is none.</summary>
        public static IServer GetDefaultServer(IAccessUser user)
        {
            DataTable table;
            user.GetProvider().Select("SELECT * FROM Core_BatchProcessing.Server WHERE DefaultFlag = @DefaultFlag ORDER BY ServerKey LIMIT 1",
                new DBParameterCollection { new DBParameter("@DefaultFlag", "Y", DbType.String) }, out table).Assert();
            if (table.Rows.Count == 0) return null;
            var server = new Server { UserInfo = user };
            server.Fill(table.Rows[0]);
            return server;
        }
    }
}

namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    using Welririx.Core.ConfigurationNew.Derived;

    /// <summary>
    /// The billing settings file: "[PROCESS]" starts the batch-manager types of a batch process,
    /// each following "ID = Value" line is one type; lines starting with # are comments.
    /// </summary>
    public class BillingConfig
    {
        public BillingConfig(string path)
        {
            Config = new BillingConfigSection();
            TypesConfigElement types = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    types = new TypesConfigElement();
                    Config.Batchmanager.Processes[line.Substring(1, line.Length - 2).Trim()] = types;
                    continue;
                }
                var equals = line.IndexOf('=');
                if (types == null || equals < 1) throw new FormatException("Bad line in " + path + ": " + raw);
                types.Add(new TypeConfigElement { ID = line.Substring(0, equals).Trim(), Value = line.Substring(equals + 1).Trim() });
            }
        }

        public BillingConfigSection Config { get; private set; }
    }

    public class BillingConfigSection
    {
        public BillingConfigSection() { Batchmanager = new BatchmanagerConfigElement(); }

        public BatchmanagerConfigElement Batchmanager { get; private set; }
    }

    public class BatchmanagerConfigElement
    {
        internal readonly Dictionary<string, TypesConfigElement> Processes = new Dictionary<string, TypesConfigElement>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The types of a batch process; a process the file does not name throws.</summary>
        public TypesConfigElement GetTypesElement(string process)
        {
            TypesConfigElement types;
            if (!Processes.TryGetValue(process, out types)) throw new KeyNotFoundException("No batch manager types for process " + process);
            return types;
        }
    }
}
