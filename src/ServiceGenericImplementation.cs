/*
 * Database operations on the LINK table. Each call opens its own connection through EisDAL and
 * traces entry and exit. LinkEntities inserts one directed row. ListLinkedEntities searches both
 * columns sets, so a link stored from either end is found from the other. Neither method checks
 * whether the link already exists.
 */
namespace MinoTia.EIS.ServiceGenericImplementation {
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using MinoTia.EIS.DAL;
    using MinoTia.HL7.ITS.Extension.EIS;
    using MinoTia.Tracing;
    public class QueryFunctionsImpl {
        /// <summary>
        /// Lists the entities that a LINK row joins to the given one, either way round, whose domain
        /// is one of domainIdentifiers and whose type is one of entityTypeIdentifiers, or any type
        /// when that is null. Only their keys are filled.
        /// </summary>
        public List<Entity> ListLinkedEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, List<string> domainIdentifiers, List<string> entityTypeIdentifiers) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                var linkedEntityList = new List<Entity>();
                // The connection and reader are disposed when the block ends. The SQL uses $1 to
                // $3 twice, and EisDAL.Command binds them positionally to the three key values.
                using (var connection = EisDAL.OpenConnection())
                using (var reader = EisDAL.Command(connection,
                    "SELECT LINKED_DOMAIN_IDENTIFIER, LINKED_ENTITY_TYPE_IDENTIFIER, LINKED_ENTITY_IDENTIFIER FROM LINK WHERE DOMAIN_IDENTIFIER = $1 AND ENTITY_TYPE_IDENTIFIER = $2 AND ENTITY_IDENTIFIER = $3 " +
                    "UNION SELECT DOMAIN_IDENTIFIER, ENTITY_TYPE_IDENTIFIER, ENTITY_IDENTIFIER FROM LINK WHERE LINKED_DOMAIN_IDENTIFIER = $1 AND LINKED_ENTITY_TYPE_IDENTIFIER = $2 AND LINKED_ENTITY_IDENTIFIER = $3",
                    domainIdentifier, entityTypeIdentifier, entityIdentifier).ExecuteReader()) {
                    // UNION removes duplicate rows, so an entity linked to this one in both
                    // directions comes back once.
                    while (reader.Read()) {
                        // GetString throws if a stored key column is NULL.
                        var linkedEntity = new Entity { DomainIdentifier = reader.GetString(0), EntityTypeIdentifier = reader.GetString(1), Identifier = reader.GetString(2) };
                        // Filtering happens in memory after the read. domainIdentifiers must not
                        // be null, because Contains is called on it. A null entityTypeIdentifiers
                        // means any type, but an empty list matches nothing. For example, links to
                        // (XEIS, Person, X1) and (HOSP, Device, d1), with domainIdentifiers [XEIS]
                        // and types null, return only X1.
                        if (domainIdentifiers.Contains(linkedEntity.DomainIdentifier) && (entityTypeIdentifiers == null || entityTypeIdentifiers.Contains(linkedEntity.EntityTypeIdentifier))) {
                            linkedEntityList.Add(linkedEntity);
                        }
                    }
                }
                // Returning inside try still runs the finally, after the using blocks have
                // disposed the reader and connection.
                return linkedEntityList;
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
    }
    /// <summary>
    /// Writes links; an error from the database reaches the caller after the exit trace.
    /// </summary>
    public class EntityManagementImpl {
        /// <summary>
        /// Stores one LINK row from the entity to the linked entity.
        /// </summary>
        public void LinkEntities(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier, string linkedDomainIdentifier, string linkedEntityTypeIdentifier, string linkedEntityIdentifier) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                using (var connection = EisDAL.OpenConnection()) {
                    // The INSERT has no column list, so the six values fill LINK's columns in
                    // table order. That order must be the entity's domain, type and identifier,
                    // then the linked entity's, matching the columns ListLinkedEntities reads.
                    EisDAL.Command(connection, "INSERT INTO LINK VALUES ($1, $2, $3, $4, $5, $6)",
                        domainIdentifier, entityTypeIdentifier, entityIdentifier, linkedDomainIdentifier, linkedEntityTypeIdentifier, linkedEntityIdentifier).ExecuteNonQuery();
                }
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
    }
}
