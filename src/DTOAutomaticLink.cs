/*
 * A typed DataSet that holds one AUTOMATIC_LINK table with three string columns: entity
 * identifier, entity type and domain. The nested table creates typed rows by casting the result of
 * NewRow, and that cast holds because NewRowFromBuilder overrides row creation. EisDAL reads and
 * stores each table under its TableName, so the name "AUTOMATIC_LINK" must match the database
 * table.
 */
namespace MinoTia.EIS.DTOGenericService {
    using System;
    using System.Data;
    /// <summary>
    /// Typed DataSet of the AUTOMATIC_LINK table.
    /// </summary>
    public class DTOAutomaticLink : DataSet {
        /// <summary>
        /// The field initializer runs before the constructor body, so the table already exists when
        /// the constructor adds it to Tables.
        /// </summary>
        public readonly AUTOMATIC_LINKDataTable AUTOMATIC_LINK = new AUTOMATIC_LINKDataTable();
        public DTOAutomaticLink() { Tables.Add(AUTOMATIC_LINK); }
        public class AUTOMATIC_LINKDataTable : DataTable {
            public AUTOMATIC_LINKDataTable() : base("AUTOMATIC_LINK") {
                Columns.Add("ENTITY_IDENTIFIER");
                Columns.Add("ENTITY_TYPE_IDENTIFIER");
                Columns.Add("DOMAIN_IDENTIFIER");
            }
            /// <summary>
            /// NewRow builds the row through NewRowFromBuilder. The row stays detached until it is
            /// passed to AddAUTOMATIC_LINKRow.
            /// </summary>
            public AUTOMATIC_LINKRow NewAUTOMATIC_LINKRow() { return (AUTOMATIC_LINKRow)NewRow(); }
            public void AddAUTOMATIC_LINKRow(AUTOMATIC_LINKRow row) { Rows.Add(row); }
            /// <summary>
            /// Tells DataTable which row class to use when it makes typed row arrays.
            /// </summary>
            protected override Type GetRowType() { return typeof(AUTOMATIC_LINKRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new AUTOMATIC_LINKRow(builder); }
        }
        public class AUTOMATIC_LINKRow : DataRow {
            internal AUTOMATIC_LINKRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Columns added by name alone are of type string. A column that was never set holds
            /// DBNull, and this cast then throws InvalidCastException.
            /// </summary>
            public string ENTITY_IDENTIFIER { get { return (string)this["ENTITY_IDENTIFIER"]; } set { this["ENTITY_IDENTIFIER"] = value; } }
            public string ENTITY_TYPE_IDENTIFIER { get { return (string)this["ENTITY_TYPE_IDENTIFIER"]; } set { this["ENTITY_TYPE_IDENTIFIER"] = value; } }
            public string DOMAIN_IDENTIFIER { get { return (string)this["DOMAIN_IDENTIFIER"]; } set { this["DOMAIN_IDENTIFIER"] = value; } }
        }
    }
}
