// Stand-in for the Welririx.Core framework (not the real one): the outcome of an operation.
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core.Logging;

namespace Welririx.Core
{
    public enum ResultSeverity
    {
        Information,
        Informational = Information,
        Warning,
        Error,
        Failure,
        Fatal
    }

    /// <summary>
    /// A list of coded messages. Entries of severity Error or worse make the result a failure;
    /// results are combined with +. Success gives a new, empty result each time.
    /// </summary>
    public class Result
    {
        /// <summary>Code of the entry a load adds when the row it looks for does not exist.</summary>
        public const long NoDataFoundCode = 100;

        private readonly List<Entry> _entries = new List<Entry>();

        private class Entry
        {
            public object Source;
            public long Code;
            public ResultSeverity Severity;
            public string Description;
            public Exception Exception;
        }

        private Result() { }

        public Result(long code, ResultSeverity severity, Exception exception) : this(null, code, severity, null, exception) { }
        public Result(long code, ResultSeverity severity, string description) : this(null, code, severity, description, null) { }
        public Result(long code, ResultSeverity severity, string description, Exception exception) : this(null, code, severity, description, exception) { }
        public Result(object source, long code, ResultSeverity severity, Exception exception) : this(source, code, severity, null, exception) { }
        public Result(object source, long code, ResultSeverity severity, string description) : this(source, code, severity, description, null) { }

        public Result(object source, long code, ResultSeverity severity, string description, Exception exception)
        {
            _entries.Add(new Entry { Source = source, Code = code, Severity = severity, Description = description ?? (exception == null ? null : exception.Message), Exception = exception });
        }

        public static Result Success { get { return new Result(); } }

        public static Result NoDataFound(object source, string description)
        {
            return new Result(source, NoDataFoundCode, ResultSeverity.Information, description);
        }

        public bool IsSuccess { get { return _entries.All(e => e.Severity < ResultSeverity.Error); } }
        public bool HasFailed { get { return !IsSuccess; } }
        public bool IsNoDataFound { get { return _entries.Any(e => e.Code == NoDataFoundCode); } }

        /// <summary>The code of the first failing entry, else of the first entry; 0 when empty.</summary>
        public long Code
        {
            get
            {
                var entry = _entries.FirstOrDefault(e => e.Severity >= ResultSeverity.Error) ?? _entries.FirstOrDefault();
                return entry == null ? 0 : entry.Code;
            }
        }

        public string Description { get { return string.Join("; ", _entries.Where(e => e.Description != null).Select(e => e.Description)); } }

        /// <summary>Adds the entries of right to left and returns left, so a result handed to a
        /// method collects what that method adds to it.</summary>
        public static Result operator +(Result left, Result right)
        {
            var sum = left ?? new Result();
            if (right != null && right != sum) sum._entries.AddRange(right._entries);
            return sum;
        }

        public Result Assert()
        {
            if (HasFailed) throw new ResultException(this);
            return this;
        }

        public Result Assert(string message)
        {
            if (HasFailed) throw new ResultException(message, this);
            return this;
        }

        public static LogLevel GetLevel(ResultSeverity minSeverity)
        {
            switch (minSeverity)
            {
                case ResultSeverity.Information: return LogLevel.Info;
                case ResultSeverity.Warning: return LogLevel.Warn;
                default: return LogLevel.Error;
            }
        }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, _entries.Select(e => string.Format("{0} {1}: {2}{3}", e.Severity, e.Code, e.Description,
                e.Source == null ? "" : " (" + (e.Source as string ?? e.Source.GetType().Name) + ")")));
        }
    }

    public class ResultException : Exception
    {
        public ResultException(Result result) : this(result.Description, result) { }

        public ResultException(string message, Result result) : base(message)
        {
            Result = result;
        }

        public Result Result { get; private set; }
    }

    /// <summary>Result codes of the workflow engine.</summary>
    public static class WorkFlowResultCode
    {
        public const long WF_Unable_To_Complete_Task = 4100987;
    }
}
