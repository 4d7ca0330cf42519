// Stand-in for the maker's tracing library, which is not to be had: entry and exit lines on
// System.Diagnostics.Trace, switched on by the settings TraceEntryIndicator and TraceExitIndicator.
namespace MinoTia.Tracing {
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using Minotia.Configuration;
    public static class IWTrace {
        public static readonly bool IsEntryEnabled = IsSet("TraceEntryIndicator");
        public static readonly bool IsExitEnabled = IsSet("TraceExitIndicator");
        /// <summary>
        /// A missing or unparsable boolean means false.
        /// </summary>
        private static bool IsSet(string key) {
            bool value;
            return bool.TryParse(ConfigurationManager.ServiceAppSettings[key], out value) && value;
        }
        public static void Entry(MethodBase method, DateTime startTime) {
            Trace.WriteLine("Entry " + method.DeclaringType.FullName + "." + method.Name + " at " + startTime.ToString("o"));
        }
        public static void Exit(MethodBase method, DateTime endTime, DateTime startTime) {
            Trace.WriteLine("Exit " + method.DeclaringType.FullName + "." + method.Name + " at " + endTime.ToString("o") + " after " + (endTime - startTime).TotalMilliseconds + " ms");
        }
    }
}
