/*
 * Data contracts used as fault details: UnexpectedError carries a message,
 * DomainIdentifierDoesNotExist carries the domain that was not found, and NoNotification carries
 * no data members.
 */
namespace MinoTia.EIS.FaultContracts {
    using System.Runtime.Serialization;
    [DataContract]
    public class UnexpectedError {
        public UnexpectedError(string message) { Message = message; }
        [DataMember]
        public string Message { get; set; }
    }
    [DataContract]
    public class DomainIdentifierDoesNotExist {
        public DomainIdentifierDoesNotExist(string domainIdentifier) { DomainIdentifier = domainIdentifier; }
        [DataMember]
        public string DomainIdentifier { get; set; }
    }
    [DataContract]
    public class NoNotification {
    }
}
