/*
 * Cached reference data: each of the three DataSets starts with one named table that has no
 * columns, and EisDAL.FillData runs SELECT * on that table name, so the database supplies the
 * columns. LoadCache fills new instances of all three, then publishes them through the static
 * properties. Code reads these shared tables directly; the tests, for example, remove a DOMAIN row
 * and then call LoadCache to replace the whole set.
 */
namespace MinoTia.EIS.DTO {
    using System.Data;
    public class DomainDS : DataSet {
        /// <summary>
        /// This field is the same object as Tables["DOMAIN"], so FillData, which walks Tables,
        /// fills it.
        /// </summary>
        public readonly DataTable DOMAIN;
        public DomainDS() { DOMAIN = Tables.Add("DOMAIN"); }
    }
    public class EntityTypeDS : DataSet {
        public readonly DataTable ENTITY_TYPE;
        public EntityTypeDS() { ENTITY_TYPE = Tables.Add("ENTITY_TYPE"); }
    }
    public class TraitAssignmentDS : DataSet {
        public readonly DataTable TRAIT_ASSIGNMENT;
        public TraitAssignmentDS() { TRAIT_ASSIGNMENT = Tables.Add("TRAIT_ASSIGNMENT"); }
    }
}
namespace MinoTia.EIS.Cache {
    using System;
    using System.Reflection;
    using MinoTia.EIS.DAL;
    using MinoTia.EIS.DTO;
    using MinoTia.Tracing;
    /// <summary>
    /// The domains, entity types and trait assignments, read from the database by LoadCache.
    /// </summary>
    public static class DTOCache {
        /// <summary>
        /// Once set, this stays true: a later LoadCache that fails does not clear it.
        /// </summary>
        public static bool IsLoaded { get; private set; }
        public static DomainDS DomainDS { get; private set; }
        public static EntityTypeDS EntityTypeDS { get; private set; }
        public static TraitAssignmentDS TraitAssignmentDS { get; private set; }
        public static void LoadCache() {
            DateTime startTime = DateTime.UtcNow;
            // The entry line is written only when enabled. The finally block writes the exit line
            // even when a fill throws, and the exception still reaches the caller.
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                var domainDS = new DomainDS();
                var entityTypeDS = new EntityTypeDS();
                var traitAssignmentDS = new TraitAssignmentDS();
                EisDAL.FillData(domainDS);
                EisDAL.FillData(entityTypeDS);
                EisDAL.FillData(traitAssignmentDS);
                // The properties are assigned only after all three fills succeed. An exception in
                // any fill therefore leaves all three properties, and IsLoaded, as they were,
                // which is null and false on the first load.
                DomainDS = domainDS;
                EntityTypeDS = entityTypeDS;
                TraitAssignmentDS = traitAssignmentDS;
                IsLoaded = true;
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
    }
}
