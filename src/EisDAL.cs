namespace MinoTia.EIS.DAL {
    using System;
    using System.Data;
    using System.Reflection;
    using Minotia.Configuration;
    using MinoTia.Tracing;
    using Npgsql;
    /// <summary>
    /// PostgreSQL access, through the connection string of the setting EISConnectionString. Each
    /// table of a DataSet is read or stored under its own name.
    /// </summary>
    public static class EisDAL {
        public static NpgsqlConnection OpenConnection() {
            var connection = new NpgsqlConnection(ConfigurationManager.ServiceAppSettings["EISConnectionString"]);
            connection.Open();
            return connection;
        }
        /// <summary>
        /// A command whose values are the parameters $1, $2, ... in order.
        /// </summary>
        public static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] values) {
            var command = new NpgsqlCommand(sql, connection);
            foreach (var value in values) { command.Parameters.Add(new NpgsqlParameter { Value = value }); }
            return command;
        }
        public static void FillData<T>(T dto) where T : DataSet {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                using (var connection = OpenConnection()) {
                    foreach (DataTable table in dto.Tables) {
                        new NpgsqlDataAdapter("SELECT * FROM " + table.TableName, connection).Fill(table);
                    }
                }
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
        /// <summary>
        /// Stores the added, changed and deleted rows of each table, with the commands that a
        /// command builder makes from the table's columns.
        /// </summary>
        public static void UpdateData<T>(T dto) where T : DataSet {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) { IWTrace.Entry(MethodInfo.GetCurrentMethod(), startTime); }
            try {
                using (var connection = OpenConnection()) {
                    foreach (DataTable table in dto.Tables) {
                        var adapter = new NpgsqlDataAdapter("SELECT * FROM " + table.TableName, connection);
                        using (new NpgsqlCommandBuilder(adapter)) { adapter.Update(table); }
                    }
                }
            }
            finally {
                if (IWTrace.IsExitEnabled) { IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, startTime); }
            }
        }
    }
}
