// Stand-in for the Welririx.Core framework (not the real one): conversions and small utilities.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Welririx.Core
{
    public static class Converter
    {
        public static string ResultToString(Result result) { return result == null ? string.Empty : result.ToString(); }

        public static int CastToInt(object value) { return IsNull(value) ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture); }

        public static long ConvertToInt64(object value) { return IsNull(value) ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture); }

        public static string CastToString(object value) { return IsNull(value) ? string.Empty : Convert.ToString(value); }

        public static double CastToDouble(object value) { return IsNull(value) ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture); }

        public static decimal ConvertToDecimal(object value) { return IsNull(value) ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture); }

        private static bool IsNull(object value) { return value == null || value == DBNull.Value; }
    }

    public static class EnumerationUtil
    {
        /// <summary>Parses a member name or its number.</summary>
        public static T GetValue<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value.Trim(), true);
        }
    }

    public static class DateUtils
    {
        /// <summary>Moves forward (or back, for a negative count) over days that are neither weekend days nor holidays.</summary>
        public static DateTime AddBusinessDays(DateTime date, int businessDays, IList<DateTime> holidays)
        {
            int step = businessDays < 0 ? -1 : 1;
            for (int left = Math.Abs(businessDays); left > 0;)
            {
                date = date.AddDays(step);
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday && !holidays.Contains(date.Date)) left--;
            }
            return date;
        }
    }

    public interface ISessionStorage<T>
    {
        T Get(string key);
        void Set(string key, T value);
    }

    /// <summary>Values kept per thread, standing in for the session of the caller.</summary>
    public class SimpleSessionStorage<T> : ISessionStorage<T>
    {
        [ThreadStatic]
        private static Dictionary<string, T> _values;

        public T Get(string key)
        {
            T value;
            return _values != null && _values.TryGetValue(key, out value) ? value : default(T);
        }

        public void Set(string key, T value)
        {
            (_values ?? (_values = new Dictionary<string, T>()))[key] = value;
        }
    }
}
