// Stand-in for the Welririx.Core framework (not the real one): batch processing support.
using System;
using System.Collections;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;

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

    public static class BatchManagerProxy
    {
        public static void HaltWelririxBatchTask(ISchedule schedule) { throw new NotImplementedException(); }
    }

    public interface IBatchProcessExceptionCollection
    {
        ComponentBatchFlags BatchFlags { get; set; }
        Result LoadUserExceptionCodesForProcess(int billTypeKey, UserExceptionProcessType processType, DateTime runDate);
    }

    public interface IUserExceptionCollection : IEnumerable
    {
        int MaxCollectionRecords { get; set; }
        Result LoadExceptions(int processKey, UserExceptionProcessType processType);
    }

    public interface IUserException
    {
        int UserExceptionKey { get; }
        int Account { get; }
        IBatchProcessException BatchProcessException { get; }
    }

    public interface IBatchProcessException
    {
        int Process { get; }
        IUserExceptionCode UserExceptionCode { get; }
        string SeverityLevel { get; }
    }

    public interface IUserExceptionCode
    {
        string Code { get; }
        string Description { get; }
    }

    public interface IBatchProcessingLogCollection
    {
        Result LoadSystemExceptions(int processKey, UserExceptionProcessType processType);
        int GetTotalCount();
    }

    public interface ITaskLogCollection
    {
        Result LoadTaskLogs(int scheduleKey);
    }
}

namespace Welririx.Core.ConfigurationNew.Derived
{
    public class TypesConfigElement
    {
        public IEnumerable Types { get { throw new NotImplementedException(); } }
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

    public static class BatchManagerConfig
    {
        public static IServer GetDefaultServer(IAccessUser user) { throw new NotImplementedException(); }
    }
}

namespace Welririx.Core.ConfigurationNew.Derived.Billing
{
    using Welririx.Core.ConfigurationNew.Derived;

    public class BillingConfig
    {
        public BillingConfigSection Config { get { throw new NotImplementedException(); } }
    }

    public class BillingConfigSection
    {
        public BatchmanagerConfigElement Batchmanager { get { throw new NotImplementedException(); } }
    }

    public class BatchmanagerConfigElement
    {
        public TypesConfigElement GetTypesElement(string process) { throw new NotImplementedException(); }
    }
}
