// Stand-in for the maker's audit library, which is not to be had: one audit line a call on
// System.Diagnostics.Trace, as information or as a warning.
namespace MinoTia.Security.Audit {
    using System.Collections.Generic;
    using System.Diagnostics;
    public enum AuditLevel { Info, Warning }
    public enum AuditFacility { EIS }
    public static class CodeSystem {
        public static class EIS {
            public const string CreateEntity = "CreateEntity";
        }
    }
    public static class InstantHelper {
        public static Dictionary<string, object> BuildContractDictionary(string name, object value) {
            return new Dictionary<string, object> { { name, value } };
        }
    }
    public static class AuditUtils {
        public static void LogMessage(AuditLevel level, AuditFacility facility, string code, object subject, Dictionary<string, object> contract) {
            LogMessage(level, facility, code + " " + subject, contract);
        }
        public static void LogMessage(AuditLevel level, AuditFacility facility, string message, Dictionary<string, object> contract) {
            var line = facility + " " + message;
            foreach (var entry in contract) { line += "\r\n\t" + entry.Key + " = " + entry.Value; }
            if (level == AuditLevel.Warning) { Trace.TraceWarning(line); } else { Trace.TraceInformation(line); }
        }
    }
}
