/*
 * Integration tests that drive AutomaticLink.Link against a live PostgreSQL database and check the
 * results by counting rows and matching captured trace lines. The static constructor sets the
 * service settings, installs LogListener and loads DTOCache before any test runs. Link returns
 * before its work is done, so the helper Link waits for a given number of new LinkWorker exit
 * lines. Every entity gets a fresh identifier, so tests can share one database. The settings
 * theory loads the assembly again in a collectible context, so AutomaticLink's static constructor
 * runs with other settings.
 */
namespace MinoTia.EIS.Tests {
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.Loader;
    using System.Threading;
    using Minotia.Configuration;
    using MinoTia.EIS.Cache;
    using MinoTia.EIS.DAL;
    using MinoTia.HL7.ITS.Extension.EIS;
    using Xunit;
    /// <summary>
    /// The jobs through AutomaticLink.Link, against the database that .ci/run makes. Link queues its
    /// work, so each call waits for the exit lines of LinkWorker that IWTrace writes.
    /// </summary>
    public class AutomaticLinkTests {
        /// <summary>
        /// The log is shared by all tests and never cleared, so counts include lines from earlier
        /// tests. It is locked because trace lines may come from other threads.
        /// </summary>
        private static readonly List<string> log = new List<string>();
        private class LogListener : TraceListener {
            /// <summary>
            /// Only whole lines are kept, which is how IWTrace writes.
            /// </summary>
            public override void Write(string message) { }
            public override void WriteLine(string message) { lock (log) { log.Add(message); } }
            /// <summary>
            /// Trace.TraceWarning and TraceInformation arrive here, so audit lines are stored as,
            /// for example, "Warning: EIS XEIS Warning ...", the prefix the asserts match.
            /// </summary>
            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) { WriteLine(eventType + ": " + message); }
        }
        /// <summary>
        /// The settings must be written before LoadCache: it is the first use of IWTrace, whose
        /// static fields read TraceExitIndicator once. Without the exit flag, no LinkWorker exit
        /// lines appear and every wait times out. TraceEntryIndicator is left unset, so no entry
        /// lines are written.
        /// </summary>
        static AutomaticLinkTests() {
            var settings = ConfigurationManager.ServiceAppSettings;
            settings["AutomaticLinkIndicator"] = "true";
            settings["XEISIndicator"] = "true";
            settings["XEISDomain"] = "XEIS";
            settings["TraceExitIndicator"] = "true";
            settings["EISConnectionString"] = "Host=localhost;Username=backend;Password=backend;Database=backend";
            Trace.Listeners.Add(new LogListener());
            DTOCache.LoadCache();
        }
        private static int Logged(params string[] texts) {
            // A line counts only when it contains every given text. For example, ("Warning: EIS
            // XEIS Warning", "DomainIdentifier : XEIS") needs both on the same line.
            lock (log) { return log.Count(line => texts.All(line.Contains)); }
        }
        /// <summary>
        /// Links the entity and waits until LinkWorker has ended the given number of times: twice
        /// when a copy is made, since the copy is linked too.
        /// </summary>
        private static void Link(Entity entity, int linkWorkers) {
            // The baseline is taken before the call so older exit lines are not counted. The
            // trailing space makes the text match only the method named exactly LinkWorker,
            // because IWTrace writes " at " after the name.
            var expected = Logged("Exit MinoTia.EIS.AutomaticLink.LinkWorker ") + linkWorkers;
            AutomaticLink.Link(entity);
            // SpinUntil returns false after 30000 ms, which fails the test instead of hanging it.
            Assert.True(SpinWait.SpinUntil(() => Logged("Exit MinoTia.EIS.AutomaticLink.LinkWorker ") >= expected, 30000));
        }
        private static long Count(string sql, params object[] values) {
            // PostgreSQL returns COUNT(*) as bigint, which Npgsql gives as long, so this cast
            // holds.
            using (var connection = EisDAL.OpenConnection()) { return (long)EisDAL.Command(connection, sql, values).ExecuteScalar(); }
        }
        private static Entity NewEntity(string domainIdentifier, string entityTypeIdentifier) {
            // The "N" format gives 32 hex digits without hyphens, so each test's rows are distinct
            // from those of other tests and runs.
            return new Entity { DomainIdentifier = domainIdentifier, EntityTypeIdentifier = entityTypeIdentifier, Identifier = "e" + Guid.NewGuid().ToString("N") };
        }
        [Fact]
        public void Link_StoresAutomaticLinkRow_WarnsWhenItCannot_AndCopiesNoOtherClassifier() {
            // One LinkWorker exit is awaited: a Device gets its AUTOMATIC_LINK row but, as the
            // asserts check, no X-prefixed copy and no LINK.
            var device = NewEntity("HOSP", "Device");
            var identifier = device.Identifier;
            Link(device, 1);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM AUTOMATIC_LINK WHERE (ENTITY_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, DOMAIN_IDENTIFIER) = ($1, 'Device', 'HOSP')", identifier));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM ENTITY WHERE IDENTIFIER = $1", "X" + identifier));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM LINK WHERE LINKED_ENTITY_IDENTIFIER = $1", identifier));
            var settings = ConfigurationManager.ServiceAppSettings;
            var connectionString = settings["EISConnectionString"];
            // OpenConnection reads this setting on every call, so only the next Link is pointed at
            // a database that does not exist. The finally restores the setting even if the wait
            // fails.
            settings["EISConnectionString"] = connectionString.Replace("Database=backend", "Database=missing");
            try { Link(NewEntity("HOSP", "Device"), 1); }
            finally { settings["EISConnectionString"] = connectionString; }
            // Exactly one warning line must both name AutomaticLink and contain the quoted
            // database name.
            Assert.Equal(1, Logged("Warning: EIS AutomaticLink Warning", "\"missing\""));
        }
        [Fact]
        public void Link_CopiesEntityIntoXEISDomain() {
            var person = NewEntity("HOSP", "Person");
            var identifier = person.Identifier;
            person.TraitList.Add(new IdentifierValuePair { TraitIdentifier = "Name", TraitValue = "Smith" });
            person.TraitList.Add(new IdentifierValuePair { TraitIdentifier = "Shoe", TraitValue = "42" });
            person.TraitList.Add(new IdentifierValuePair { TraitIdentifier = "Employer", TraitValue = new R_Base { Player = new Entity { Identifier = identifier.ToUpperInvariant() } } });
            // Two exits are awaited, one for the original and one for its X-prefixed copy in XEIS.
            Link(person, 2);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ENTITY WHERE (DOMAIN_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, IDENTIFIER) = ('XEIS', 'Person', $1)", "X" + identifier));
            // The copy keeps two of the three traits. The next asserts identify them as Name and
            // Employer, with Employer stored without its Player.
            Assert.Equal(2, Count("SELECT COUNT(*) FROM ENTITY_TRAIT WHERE ENTITY_IDENTIFIER = $1", "X" + identifier));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ENTITY_TRAIT WHERE ENTITY_IDENTIFIER = $1 AND TRAIT_IDENTIFIER = 'Name' AND TRAIT_VALUE LIKE '%>Smith<%'", "X" + identifier));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM ENTITY_TRAIT WHERE ENTITY_IDENTIFIER = $1 AND TRAIT_IDENTIFIER = 'Employer' AND TRAIT_VALUE NOT LIKE '%Player%'", "X" + identifier));
            // The copy is linked to the original, from the XEIS side.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM LINK WHERE (DOMAIN_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, ENTITY_IDENTIFIER, LINKED_DOMAIN_IDENTIFIER, LINKED_ENTITY_TYPE_IDENTIFIER, LINKED_ENTITY_IDENTIFIER) = ('XEIS', 'Person', $1, 'HOSP', 'Person', $2)", "X" + identifier, identifier));
            Assert.Equal(2, Count("SELECT COUNT(*) FROM AUTOMATIC_LINK WHERE ENTITY_IDENTIFIER IN ($1, $2)", identifier, "X" + identifier));
            // The audit line is built as "EIS" + " " + "CreateEntity" + " " + Entity.ToString,
            // giving "EIS CreateEntity XEIS Person X" followed by the identifier.
            Assert.Equal(1, Logged("Information: EIS CreateEntity XEIS Person X" + identifier));
        }
        /// <summary>
        /// A copy changes the entity that was passed in place, so an unchanged identifier shows that
        /// no copy was attempted.
        /// </summary>
        [Fact]
        public void XEIS_CopiesOnce_AndNotFromTheXEISDomain() {
            var person = NewEntity("HOSP", "Person");
            var identifier = person.Identifier;
            Link(person, 2);
            // A new object with the same key: one exit and an unchanged identifier show that no
            // second copy was made.
            var again = new Entity { DomainIdentifier = "HOSP", EntityTypeIdentifier = "Person", Identifier = identifier };
            Link(again, 1);
            Assert.Equal(identifier, again.Identifier);
            // Still exactly one LINK points at the original after the second Link.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM LINK WHERE LINKED_ENTITY_IDENTIFIER = $1", identifier));
            var xeisPerson = NewEntity("XEIS", "Person");
            var xeisIdentifier = xeisPerson.Identifier;
            // An entity already in the XEIS domain is not copied; it only gets its AUTOMATIC_LINK
            // row.
            Link(xeisPerson, 1);
            Assert.Equal(xeisIdentifier, xeisPerson.Identifier);
            Assert.Equal(1, Count("SELECT COUNT(*) FROM AUTOMATIC_LINK WHERE ENTITY_IDENTIFIER = $1", xeisIdentifier));
        }
        [Fact]
        public void XEIS_WarnsWhenTheXEISDomainIsNotCached() {
            // This edits the shared cached table in place. The finally reloads the whole cache so
            // later tests see XEIS again.
            var domain = DTOCache.DomainDS.DOMAIN;
            domain.Rows.Remove(domain.Select("IDENTIFIER = 'XEIS'")[0]);
            var person = NewEntity("HOSP", "Person");
            var identifier = person.Identifier;
            try { Link(person, 1); }
            finally { DTOCache.LoadCache(); }
            // The warning must carry the fault type name and the missing domain. Only one exit was
            // awaited because no copy is made.
            Assert.Equal(1, Logged("Warning: EIS XEIS Warning", "FaultException`1[MinoTia.EIS.FaultContracts.DomainIdentifierDoesNotExist]", "DomainIdentifier : XEIS"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM ENTITY WHERE IDENTIFIER = $1", "X" + identifier));
        }
        /// <summary>
        /// The static constructor runs once a process, so each case runs in a fresh copy of the
        /// assembly with its own settings.
        /// </summary>
        [Theory]
        [InlineData("false", "XEIS", "XEIS Mode requires AutomaticLink")]
        [InlineData("true", "", "XEIS Mode requires XEIS Domain")]
        public void Settings_RefuseXEISMode(string automaticLinkIndicator, string xeisDomain, string message) {
            // A collectible context with no name: loading the assembly there gives it separate
            // static state, and Unload can later release it.
            var context = new AssemblyLoadContext(null, true);
            try {
                var assembly = context.LoadFromAssemblyPath(typeof(AutomaticLink).Assembly.Location);
                // The type is reached by reflection because the test's own compiled references
                // point at the copy in the default context. GetValue(null) reads the public static
                // field.
                var settings = (NameValueCollection)assembly.GetType("Minotia.Configuration.ConfigurationManager").GetField("ServiceAppSettings").GetValue(null);
                settings["AutomaticLinkIndicator"] = automaticLinkIndicator;
                settings["XEISIndicator"] = "true";
                settings["XEISDomain"] = xeisDomain;
                // RunClassConstructor forces the static constructor to run. An exception thrown
                // there arrives wrapped in TypeInitializationException, and InnerException holds
                // its message.
                var error = Assert.Throws<TypeInitializationException>(() => RuntimeHelpers.RunClassConstructor(assembly.GetType("MinoTia.EIS.AutomaticLink").TypeHandle));
                Assert.Equal(message, error.InnerException.Message);
            }
            finally { context.Unload(); }
        }
    }
}
