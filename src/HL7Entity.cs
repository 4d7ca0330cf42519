namespace MinoTia.HL7.ITS.Extension.EIS {
    using System.Collections.Generic;
    /// <summary>
    /// An entity of a domain, keyed by domain, entity type and identifier, with its traits.
    /// </summary>
    public class Entity {
        public string Identifier { get; set; }
        public string EntityTypeIdentifier { get; set; }
        public string DomainIdentifier { get; set; }
        public List<IdentifierValuePair> TraitList { get; set; } = new List<IdentifierValuePair>();
        public override string ToString() {
            return DomainIdentifier + " " + EntityTypeIdentifier + " " + Identifier;
        }
    }
    public class IdentifierValuePair {
        public string TraitIdentifier { get; set; }
        public object TraitValue { get; set; }
    }
    /// <summary>
    /// A role trait value; its player is the entity that plays the role.
    /// </summary>
    public class R_Base {
        public Entity Player { get; set; }
    }
}
