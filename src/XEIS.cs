/*
 * When XEIS mode is on, copies an entity into the configured XEIS domain, gives the copy the
 * original identifier with "X" in front, and links the copy back to the original. XEISWorker
 * checks the cache and domain and skips entities already in that domain. Under a lock shared by
 * all entities of one type, it then asks CanInsertXEIS whether a linked entity already exists
 * there before InsertXEIS builds and stores the copy. InsertXEIS rewrites the passed entity in
 * place and calls AutomaticLink.LinkWorker for it, which comes back here and stops at the domain
 * check. Errors reaching XEISWorker are formatted and audited as warnings instead of being
 * rethrown.
 */
namespace MinoTia.EIS {
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using MinoTia.EIS.Cache;
    using MinoTia.EIS.DAL;
    using MinoTia.EIS.DTO;
    using MinoTia.EIS.DTOGenericService;
    using MinoTia.EIS.FaultContracts;
    using MinoTia.EIS.ServiceGenericImplementation;
    using MinoTia.EIS.ServiceHL7Implementation;
    using MinoTia.HL7.ITS.Extension.EIS;
    using MinoTia.Security.Audit;
    using MinoTia.Tracing;
    using System.Reflection;
    using System.Text;
    internal class XEIS {
        /// <summary>
        /// Both fields are set by AutomaticLink's static constructor, which assigns them only after
        /// checking that XEIS mode has a non-empty domain and automatic linking on.
        /// </summary>
        internal static bool XEISIndicator = false;
        internal static string XEISDomain = null;
        /// <summary>
        /// One lock object per entity type identifier; GetLocker adds entries and nothing here
        /// removes them.
        /// </summary>
        private static Dictionary<string, object> lockers = new Dictionary<string, object>();
        internal static void XEISWorker(Entity entity) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                //  Check indicator and domain validity
                if (!XEISIndicator) return;
                // Unlike CreateEntity, this path does not load the cache; the fault is caught
                // below and only logged, so the entity is not copied.
                if (!DTOCache.IsLoaded) { throw new FaultException<UnexpectedError>(new UnexpectedError("Cache is not loaded")); }
                // The configured domain must exist in the cached DOMAIN table; EscapeFilterValue
                // stops a quote in the name from breaking the filter expression.
                if (DTOCache.DomainDS.DOMAIN.Select("IDENTIFIER = '" + EscapeFilterValue(XEISDomain) + "'").Length == 0) { throw new FaultException<DomainIdentifierDoesNotExist>(new DomainIdentifierDoesNotExist(XEISDomain)); }
                //  Check whether entity is in XEIS domain already
                if (string.Equals(XEISDomain, entity.DomainIdentifier, StringComparison.InvariantCultureIgnoreCase)) return;
                //  Obtain existing locker or create new one
                var locker = GetLocker(entity);
                // The check and the insert share one lock per entity type, so two workers handling
                // the same entity cannot both see no link and both create a copy; entities of
                // different types proceed in parallel.
                lock (locker) {
                    //  Check whether entity with the same type must be inserted
                    if (!CanInsertXEIS(entity)) return;
                    //  Insert entity into XEIS with cross-links
                    InsertXEIS(entity);
                }
            }
            catch (Exception ex) { LogWarning(ex); }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        private static bool CanInsertXEIS(Entity entity) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            //  Check whether an entity in XEIS domain and with the same type already exists
            try {
                // The linked-entity query is limited to the XEIS domain, so links into other
                // domains do not block the copy.
                var entityDomainIdentifiers = new List<string>(new string[] { XEISDomain });
                List<Entity> linkedEntityList = null;
                try {
                    QueryFunctionsImpl queryFunctionsImpl = new QueryFunctionsImpl();
                    linkedEntityList = queryFunctionsImpl.ListLinkedEntities(entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier, entityDomainIdentifiers, null);
                }
                catch (Exception ex) { throw ex;}
                return (linkedEntityList.Count == 0);
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        private static void InsertXEIS(Entity entity) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            //  Insert an entity into XEIS domain, with cross-links after: remove unknown traits, update role players, change identifier, domain identifier, create entity, create link
            try {
                // Traits are pruned and role players cleared on the original object before its
                // identifier changes; UpdateRolePlayers compares players with the current
                // identifier, so after the rename it would no longer match the entity's own
                // identifier.
                RemoveUnknownTraits(entity);
                UpdateRolePlayers(entity);
                // The original identifier and domain are saved for the link, since the next two
                // lines overwrite them on the object the caller passed in.
                var linkIdentifier = entity.Identifier;
                var linkDomainIdentifier = entity.DomainIdentifier;                
                entity.DomainIdentifier = XEISDomain;
                // For example, identifier "123" in domain "A" becomes "X123" in XEISDomain, and
                // the link below joins (XEISDomain, "X123") to ("A", "123") under the same entity
                // type.
                entity.Identifier = "X" + entity.Identifier;
                // If the create fails, no link is made and the method returns.
                var inserted = CreateEntity(entity);
                if (!inserted) return;
                var entityManagementImpl = new MinoTia.EIS.ServiceGenericImplementation.EntityManagementImpl();
                entityManagementImpl.LinkEntities(entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier, linkDomainIdentifier, entity.EntityTypeIdentifier, linkIdentifier);
                AutomaticLink.LinkWorker(entity);
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        /// <summary>
        /// Returns false when the entity type is not in the cache, is not classified as
        /// "HL7-RIM-V3-Entity", or the create throws, which is logged as a warning. A
        /// NoNotification fault still counts as created, but then no audit entry is written.
        /// </summary>
        private static bool CreateEntity(Entity entity) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                if (!DTOCache.IsLoaded) { DTOCache.LoadCache(); }
                var entityTypeRow = DTOCache.EntityTypeDS.ENTITY_TYPE.Select("IDENTIFIER = '" + EscapeFilterValue(entity.EntityTypeIdentifier) + "'");
                if (entityTypeRow.Length == 0) return false;
                var currentTime = DateTime.Now.ToUniversalTime();
                // Each create gets its own transaction identifier and a UTC timestamp taken just
                // before the call.
                var transactionIdentifier = Guid.NewGuid().ToString();
                try {
                    switch ((string)entityTypeRow[0]["ENTITY_TYPE_CLASSIFIER_IDENTIFIER"]) {
                        case "HL7-RIM-V3-Entity":
                            var entityManagementImpl = new MinoTia.EIS.ServiceHL7Implementation.EntityManagementImpl();
                            entityManagementImpl.CreateEntity(entity, currentTime, transactionIdentifier);
                            AuditUtils.LogMessage(AuditLevel.Info, AuditFacility.EIS, CodeSystem.EIS.CreateEntity, entity, InstantHelper.BuildContractDictionary("entity", entity));
                            break;
                        default:
                            return false;
                    } 
                }
                catch (FaultException<NoNotification>) { }
                catch (Exception ex) { LogWarning(ex); return false; }
                return true;
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        private static void UpdateRolePlayers(Entity entity) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                // Only traits whose value is an R_Base with a player are touched; a player whose
                // identifier matches the entity's own, ignoring case, is set to null on that trait
                // value.
                foreach (IdentifierValuePair traitValuePair in entity.TraitList) {
                    if (traitValuePair.TraitValue is R_Base && (traitValuePair.TraitValue as R_Base).Player != null) {
                        if (string.Equals((traitValuePair.TraitValue as R_Base).Player.Identifier, entity.Identifier, StringComparison.InvariantCultureIgnoreCase)) {
                            (traitValuePair.TraitValue as R_Base).Player = null;
                        }
                    }
                }
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        private static void RemoveUnknownTraits(Entity entity) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                // Walks the list backwards so RemoveAt does not shift entries still to be visited.
                // A trait is kept only if TRAIT_ASSIGNMENT pairs it with the entity's type; this
                // reads DTOCache without loading it, relying on XEISWorker's loaded check.
                for (var index = entity.TraitList.Count - 1; index >= 0 ; index--) {
                    var traitValuePair = entity.TraitList[index];
                    if (DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entity.EntityTypeIdentifier) + "' AND TRAIT_IDENTIFIER ='" + EscapeFilterValue(traitValuePair.TraitIdentifier) + "'").Length == 0) {
                        entity.TraitList.RemoveAt(index);
                    }
                }
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        private static string EscapeFilterValue(string value) {
            // Doubles single quotes for a DataTable.Select string literal, so a'b becomes a''b;
            // null stays null.
            return value == null ? null : value.Replace("'", "''");
        }
        private static object GetLocker(Entity entity) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                var lockerIdentifier = entity.EntityTypeIdentifier;
                // The dictionary is locked so two threads asking for the same new type get one
                // shared object; a null type identifier makes the dictionary throw, which
                // XEISWorker logs.
                lock (lockers) {
                    if (lockers.ContainsKey(lockerIdentifier)) return lockers[lockerIdentifier];
                    var newLocker = new object();
                    lockers[lockerIdentifier] = newLocker;
                    return newLocker;
                }
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        private static string FormatException(Exception ex) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                var buffer = new StringBuilder();
                buffer.AppendLine(ex.GetType() + " : \r\n" + ex.Message);
                try {
                    var detailType = ex.GetType();
                    // Matches by type name, so generic FaultException types qualify. Their Detail
                    // object is read by reflection, and its type name and each public property and
                    // field are appended as name : value. A member that throws or is null is
                    // skipped by its empty catch.
                    if (detailType.ToString().Contains("FaultException")) {
                        //  Show detail details
                        var detailPropertyInfo = detailType.GetProperty("Detail");
                        // A matching type without a Detail property returns only the first line.
                        if (detailPropertyInfo == null) return buffer.ToString();
                        var actualDetail = detailPropertyInfo.GetValue(ex, null);
                        detailType = actualDetail.GetType();
                        buffer.Append("\tDetail type : " + detailType.FullName);
                        try {
                            foreach (var detailProperty in detailType.GetProperties()) {
                                try {
                                    var value = detailProperty.GetValue(actualDetail, null);
                                    buffer.Append("\r\n\t\t " + detailProperty.Name + " : " + value.ToString());
                                }
                                catch { }
                            }
                            foreach (var detailField in detailType.GetFields()) {
                                try {
                                    var value = detailField.GetValue(actualDetail);
                                    buffer.Append("\r\n\t\t " + detailField.Name + " : " + value.ToString());
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                    else {
                        // Other exceptions append their inner exception chain recursively and
                        // return without the trailing blank line; the fault path does not include
                        // inner exceptions.
                        if (ex.InnerException != null) {
                            buffer.AppendLine("InnerException: " + FormatException(ex.InnerException));
                        }
                        return buffer.ToString();
                    }
                }
                catch { }
                buffer.AppendLine();
                return buffer.ToString();
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        private static void LogWarning(Exception ex) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            // Any failure while formatting or writing the warning is swallowed, so logging cannot
            // throw back into the catch blocks of XEISWorker or CreateEntity.
            try {
                var buffer = new StringBuilder("XEIS Warning: \r\n");
                buffer.AppendLine(FormatException(ex));
                AuditUtils.LogMessage(AuditLevel.Warning, AuditFacility.EIS, buffer.ToString(), InstantHelper.BuildContractDictionary("ex", ex));
            }
            catch { }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
    }
}
