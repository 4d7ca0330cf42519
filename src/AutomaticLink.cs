/*
 * Reads the automatic-link and XEIS settings when the type is first used and, when automatic
 * linking is on, stores a link row for each entity given to Link on a thread-pool thread. It then
 * passes the entity to XEIS to be copied into the XEIS domain. Link returns at once, so the caller
 * gets no result or error from the store or the copy.
 */
namespace MinoTia.EIS {
    using System;
    using System.Threading;
    using Minotia.Configuration;
    using MinoTia.EIS.DAL;
    using MinoTia.EIS.DTOGenericService;
    using MinoTia.HL7.ITS.Extension.EIS;
    using MinoTia.Security.Audit;
    using MinoTia.Tracing;
    using System.Reflection;
	public class AutomaticLink {
		/// <summary>
		/// A missing or unparseable AutomaticLinkIndicator or XEISIndicator counts as false. If
		/// either check below throws, the runtime wraps the error in a TypeInitializationException,
		/// and every later use of AutomaticLink fails the same way, so no entity is linked at all.
		/// </summary>
		static AutomaticLink() {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                var strAutomaticLinkInd = ConfigurationManager.ServiceAppSettings["AutomaticLinkIndicator"];
                if (strAutomaticLinkInd != null) {
                    if (!bool.TryParse(strAutomaticLinkInd, out automaticLinkInd)) {
                        automaticLinkInd = false;
                    }
                }

                var XEISIndicator = false;
                var strXEISIndicator = ConfigurationManager.ServiceAppSettings["XEISIndicator"];
                if (strXEISIndicator != null) {
                    if (!bool.TryParse(strXEISIndicator, out XEISIndicator)) {
                        XEISIndicator = false;
                    }
                }

                var XEISDomain = "";
                var strXEISDomain = ConfigurationManager.ServiceAppSettings["XEISDomain"];
                if (strXEISDomain != null) {
                    XEISDomain = strXEISDomain;
                }

                if (XEISIndicator && !automaticLinkInd) throw new Exception("XEIS Mode requires AutomaticLink");
                if (XEISIndicator && string.IsNullOrEmpty(XEISDomain)) throw new Exception("XEIS Mode requires XEIS Domain");

                // The XEIS values are copied only after both checks pass, so a failed check leaves
                // XEIS with its defaults, under which XEISWorker returns at once.
                XEIS.XEISIndicator = XEISIndicator;
                XEIS.XEISDomain = XEISDomain;
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
		}

        /// <summary>
        /// Static field initializers run before the static constructor body, so this false does not
        /// overwrite the value parsed above.
        /// </summary>
        private static bool automaticLinkInd = false;

        public static void Link(Entity entity) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                if (automaticLinkInd) {
                    // The worker gets this same entity object, and when XEIS makes a copy it
                    // rewrites this object's identifier, domain and traits in place.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(LinkWorker), entity);
                }
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }

        /// <summary>
        /// Stores an AUTOMATIC_LINK row for the entity, then hands the entity to XEIS. If the store
        /// fails, the error goes to the audit log as a warning and no XEIS copy is attempted. A
        /// state that is not an Entity raises a NullReferenceException, which is not caught here.
        /// </summary>
        internal static void LinkWorker(object state) {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                Entity newEntity = state as Entity;
                DTOAutomaticLink dto = new DTOAutomaticLink();
                DTOAutomaticLink.AUTOMATIC_LINKRow automaticLinkRow = dto.AUTOMATIC_LINK.NewAUTOMATIC_LINKRow();
                automaticLinkRow.ENTITY_IDENTIFIER = newEntity.Identifier;
                automaticLinkRow.ENTITY_TYPE_IDENTIFIER = newEntity.EntityTypeIdentifier;
                automaticLinkRow.DOMAIN_IDENTIFIER = newEntity.DomainIdentifier;
                // NewAUTOMATIC_LINKRow only creates a detached row; adding it to the table is what
                // makes it part of dto for UpdateData.
                dto.AUTOMATIC_LINK.AddAUTOMATIC_LINKRow(automaticLinkRow);
                try {
                    EisDAL.UpdateData<DTOAutomaticLink>(dto);
                }
                catch (Exception ex) {
                    AuditUtils.LogMessage(AuditLevel.Warning, AuditFacility.EIS, "AutomaticLink Warning: \r\n" + ex.Message, InstantHelper.BuildContractDictionary("ex", ex));
                    return;
                }
                // For the copy that XEIS makes, this method runs again on the same thread, and
                // XEISWorker then stops because the copy is already in the XEIS domain.
                XEIS.XEISWorker(newEntity);
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
    }
}
