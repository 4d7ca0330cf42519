namespace Example {
    using System.Diagnostics;
    using System.Threading;
    using MinoTia.EIS;
    using MinoTia.EIS.Cache;
    using MinoTia.HL7.ITS.Extension.EIS;
    /// <summary>
    /// Registers one entity as the service does: DOMAIN TYPE IDENTIFIER [TRAIT=VALUE ...].
    /// </summary>
    public static class Program {
        public static void Main(string[] args) {
            Trace.Listeners.Add(new ConsoleTraceListener());
            DTOCache.LoadCache();
            var entity = new Entity { DomainIdentifier = args[0], EntityTypeIdentifier = args[1], Identifier = args[2] };
            for (var index = 3; index < args.Length; index++) {
                var trait = args[index].Split('=', 2);
                entity.TraitList.Add(new IdentifierValuePair { TraitIdentifier = trait[0], TraitValue = trait[1] });
            }
            AutomaticLink.Link(entity);
            // Link queues its work on the thread pool: wait until no work item is queued or running.
            SpinWait.SpinUntil(() => {
                int available, maximum, io;
                ThreadPool.GetAvailableThreads(out available, out io);
                ThreadPool.GetMaxThreads(out maximum, out io);
                return ThreadPool.PendingWorkItemCount == 0 && available == maximum;
            });
        }
    }
}
