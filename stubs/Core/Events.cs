// Stand-in for the Welririx.Core framework (not the real one): event handlers ("formulas") that
// the program registers under a key, and the local strings read from a plain strings file.
using System;
using System.Collections.Generic;
using System.IO;

namespace Welririx.Core
{
    /// <summary>A handler the program registered: its key, the name users see, and its function.</summary>
    public class RegisteredEventHandler : IEventHandler
    {
        public RegisteredEventHandler(int handlerKey, string displayName, Func<object, object> handler)
        {
            HandlerKey = handlerKey;
            HandlerDisplayName = displayName;
            Handler = handler;
        }

        public int HandlerKey { get; private set; }
        public string HandlerDisplayName { get; private set; }

        /// <summary>Takes the parameters of the event and gives its answer; null when the key is not registered.</summary>
        public Func<object, object> Handler { get; private set; }
    }

    /// <summary>
    /// The event handlers of the process by key. Configuration names a handler by its key (1 = none);
    /// ServerApplication.InvokeSpecificEvent runs the one registered under that key.
    /// </summary>
    public static class EventHandlers
    {
        private static readonly Dictionary<int, RegisteredEventHandler> _handlers = new Dictionary<int, RegisteredEventHandler>();

        public static IEventHandler Register(int handlerKey, string displayName, Func<object, object> handler)
        {
            var registered = new RegisteredEventHandler(handlerKey, displayName, handler);
            lock (_handlers) _handlers[handlerKey] = registered;
            return registered;
        }

        /// <summary>The handler registered under the key; an unregistered key gives a handler without a function.</summary>
        public static IEventHandler Find(int handlerKey)
        {
            RegisteredEventHandler registered;
            lock (_handlers)
            {
                if (_handlers.TryGetValue(handlerKey, out registered)) return registered;
            }
            return new RegisteredEventHandler(handlerKey, null, null);
        }

        /// <summary>Runs the handler registered under handler.HandlerKey and puts its answer into returnValue.</summary>
        public static Result Invoke<T>(IEventHandler handler, ref T returnValue, object parameters)
        {
            var registered = Find(handler.HandlerKey) as RegisteredEventHandler;
            if (registered.Handler == null)
            {
                return new Result(handler, 0, ResultSeverity.Error, "No event handler is registered under key " + handler.HandlerKey);
            }
            try
            {
                object answer = registered.Handler(parameters);
                if (answer is T) returnValue = (T)answer;
                else if (answer != null) returnValue = (T)Convert.ChangeType(answer, typeof(T));
                return Result.Success;
            }
            catch (Exception ex)
            {
                return new Result(handler, 0, ResultSeverity.Failure, "Event handler " + registered.HandlerDisplayName + " failed", ex);
            }
        }
    }

    /// <summary>
    /// The local strings: `key=text` lines of Strings.txt in the application folder, read on first
    /// use. A key that is not there reads as the key itself.
    /// </summary>
    public class LocalStrings : ILocalStrings
    {
        private static LocalStrings _default;
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public LocalStrings(string path)
        {
            foreach (var line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith("#")) _strings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public static LocalStrings Default
        {
            get { return _default ?? (_default = new LocalStrings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Strings.txt"))); }
        }

        public string LoadLocalString(string key, object source)
        {
            string text;
            return _strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
