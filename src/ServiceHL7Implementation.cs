/*
 * Stores a new entity. One transaction inserts the ENTITY row, keyed by domain, type and
 * identifier and stamped with the creation time and transaction identifier. It then inserts one
 * ENTITY_TRAIT row per trait, whose value is the XML an XmlSerializer makes for the value's
 * runtime type. Commit is the last step, so a failed insert or serialization leaves nothing
 * stored.
 */
namespace MinoTia.EIS.ServiceHL7Implementation {
    using System;
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;
    using MinoTia.EIS.DAL;
    using MinoTia.HL7.ITS.Extension.EIS;
    using MinoTia.Tracing;
    public class EntityManagementImpl {
        /// <summary>
        /// Stores the ENTITY row and one ENTITY_TRAIT row a trait, its value serialized as XML, in one
        /// transaction. An entity that is already stored fails as the database reports it.
        /// </summary>
        public void CreateEntity(Entity entity, DateTime creationTime, string transactionIdentifier) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                using (var connection = EisDAL.OpenConnection())
                using (var transaction = connection.BeginTransaction()) {
                    EisDAL.Command(connection, "INSERT INTO ENTITY VALUES ($1, $2, $3, $4, $5)",
                        entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier, creationTime, transactionIdentifier).ExecuteNonQuery();
                    // An empty TraitList stores only the ENTITY row.
                    foreach (var traitValuePair in entity.TraitList) {
                        var writer = new StringWriter();
                        // A null TraitValue throws here, on GetType. For a string value such as
                        // "Smith", the stored text is an XML document whose root string element
                        // contains Smith, which the tests match with '%>Smith<%'.
                        new XmlSerializer(traitValuePair.TraitValue.GetType()).Serialize(writer, traitValuePair.TraitValue);
                        EisDAL.Command(connection, "INSERT INTO ENTITY_TRAIT VALUES ($1, $2, $3, $4, $5)",
                            entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier, traitValuePair.TraitIdentifier, writer.ToString()).ExecuteNonQuery();
                    }
                    // Until this line runs, disposing the transaction at the end of the using
                    // block rolls back every insert above.
                    transaction.Commit();
                }
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
    }
}
