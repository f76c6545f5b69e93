// Stand-in for the Welririx.Core framework (not the real one): the application facade the
// billing code reaches statically. A host sets it up with Start.
using System;
using System.Collections.Generic;
using System.Linq;
using Welririx.Core.AccessControl;
using Welririx.Core.Business;
using Welririx.Core.Configuration;
using Welririx.Core.Data;
using Welririx.Core.Data.Provider;
using Welririx.Core.Logging;
using Welririx.Core.Logging.Appender;
using Welririx.Core.Logging.Layout;
using Welririx.Core.Security;

namespace Welririx.Core
{
    public enum DebugLevel
    {
        Production
    }

    public static class LogEntry
    {
        public static void Write(string category, ResultSeverity severity, DebugLevel level, string message)
        {
            ServerApplication.LogEntry(severity, category + ": " + message);
        }
    }

    public interface ILocalStrings
    {
        string LoadLocalString(string key, object source);
    }

    public interface IEventHandler
    {
        int HandlerKey { get; }
        string HandlerDisplayName { get; }
    }

    public static class ServerApplication
    {
        private static readonly Dictionary<Type, Type> _components = new Dictionary<Type, Type>();
        private static ILog _log;

        static ServerApplication()
        {
            SysConfig = new SysConfig();
        }

        /// <summary>Sets the configuration, its culture as the current one, and the user the components run as.</summary>
        public static void Start(ISysConfig sysConfig, IAccessUser currentUser)
        {
            SysConfig = sysConfig;
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.CurrentUICulture = sysConfig.Culture;
            UserSecurityService.CurrentUser = currentUser;
        }

        public static ISysConfig SysConfig { get; private set; }

        /// <summary>The application log, written to the configured LogDestinationFile.</summary>
        public static ILog Log
        {
            get
            {
                lock (_components)
                {
                    if (_log == null)
                    {
                        _log = LogService.GetLogger("Welririx");
                        ((Logger.DefaultLogger)_log.Logger).AddAppender(new RollingFileAppender { FileName = SysConfig.LogDestinationFile, Layout = new ResultLayout() });
                    }
                    return _log;
                }
            }
        }

        public static T NewComponent<T>()
        {
            return NewComponent<T>(UserSecurityService.CurrentUser);
        }

        public static T NewComponent<T>(IAccessUser user)
        {
            return (T)Create(typeof(T), user);
        }

        public static object NewComponent(Type componentInterface)
        {
            return Create(componentInterface, UserSecurityService.CurrentUser);
        }

        /// <summary>Creates the class of that full name, e.g. "Welririx.Billing.AccountService".</summary>
        public static object NewComponent(string className, IAccessUser user)
        {
            var type = LoadedTypes().FirstOrDefault(t => t.FullName == className);
            if (type == null) throw new TypeLoadException("No component class " + className);
            return Create(type, user);
        }

        /// <summary>
        /// An interface IName is served by the concrete class Name that implements it, in any loaded
        /// assembly.
        /// </summary>
        private static object Create(Type type, IAccessUser user)
        {
            Type concrete;
            lock (_components)
            {
                if (!_components.TryGetValue(type, out concrete))
                {
                    concrete = type.IsInterface
                        ? LoadedTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && type.IsAssignableFrom(t) && "I" + t.Name == type.Name)
                        : type;
                    if (concrete == null) throw new TypeLoadException("No component class implements " + type.FullName);
                    _components[type] = concrete;
                }
            }
            var instance = Activator.CreateInstance(concrete);
            var component = instance as IUserContext;
            if (component != null) component.UserInfo = user;
            return instance;
        }

        /// <summary>The types of the loaded assemblies (those of them that load).</summary>
        internal static IEnumerable<Type> LoadedTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
            {
                try
                {
                    return a.GetTypes();
                }
                catch (System.Reflection.ReflectionTypeLoadException e)
                {
                    return e.Types.Where(t => t != null);
                }
            });
        }

        public static ILocalStrings Strings { get { return LocalStrings.Default; } }

        public static IConfigContext ConfigContext { get { return new SettingsFileConfigContext(); } }

        public static SchemaLoader GetSchemaLoader(IDBProvider provider) { return new SchemaLoader(provider); }

        public static Result InvokeSpecificEvent<T>(IEventHandler handler, ref T returnValue, object parameters) { return EventHandlers.Invoke(handler, ref returnValue, parameters); }

        public static DateTime GetDateNow() { return DateTime.Now; }

        public static DateTime GetDateToday() { return DateTime.Today; }

        public static void LogEntry(string message)
        {
            LogEntry(ResultSeverity.Information, message);
        }

        public static void LogEntry(ResultSeverity severity, string message)
        {
            if (severity >= ResultSeverity.Error) Log.Error(message); else Log.Warn(message);
        }
    }
}

namespace Welririx.Core.Configuration
{
    using System.Globalization;

    public interface ISysConfig
    {
        CultureInfo Culture { get; }
        string LogDestinationFile { get; }
        ResultSeverity LogMinSeverity { get; }
    }

    /// <summary>The system settings; a host sets them, each defaults to the process's own.</summary>
    public interface IConfigContext
    {
        object GetConfig(string name);
    }

    public class SysConfig : ISysConfig
    {
        public SysConfig()
        {
            Culture = CultureInfo.CurrentCulture;
            LogDestinationFile = System.IO.Path.Combine("logs", "Welririx.log");
            LogMinSeverity = ResultSeverity.Warning;
        }

        public CultureInfo Culture { get; set; }
        public string LogDestinationFile { get; set; }
        public ResultSeverity LogMinSeverity { get; set; }
    }
}
