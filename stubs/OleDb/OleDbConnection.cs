// Stand-in for SQL Server behind System.Data.OleDb, compiled only off Windows: Mono's OleDb throws
// NotImplementedException and there is no SQL Server here. A local instance keeps its state in the
// folder named by SQLSERVER_STANDIN_DIR (default: a folder in the temp folder) as the statements
// that changed it, replayed when a connection opens (see SqlServerStandIn.cs).
using System.Collections.Generic;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection
    {
        internal SqlServerStandIn Server;
        private string ConnString = "";

        public string ConnectionString
        {
            get { return ConnString; }
            set { ConnString = value ?? ""; }
        }

        public ConnectionState State
        {
            get { return Server == null ? ConnectionState.Closed : ConnectionState.Open; }
        }

        public string Database
        {
            get { return Value("Initial Catalog"); }
        }

        internal string Catalog
        {
            // An empty Initial Catalog means master here; SQL Server would use the login's default
            // database.
            get { return Database.Length == 0 ? "master" : Database; }
        }

        public void Open()
        {
            string Provider = Value("Provider");
            if (String.Compare(Provider, "SQLOLEDB", true) != 0 && String.Compare(Provider, "SQLOLEDB.1", true) != 0)
                throw new InvalidOperationException("The '" + Provider + "' provider is not registered on the local machine.");

            string Source = Value("Data Source");
            int Slash = Source.IndexOf('\\');
            string Computer = (Slash < 0 ? Source : Source.Substring(0, Slash)).Trim();
            // Only a local Data Source can open; any other computer fails at once with SQL
            // Server's not-found message.
            if (!IsLocal(Computer))
                throw new OleDbException("[DBNETLIB][ConnectionOpen (Connect()).]SQL Server does not exist or access denied.");

            SqlServerStandIn Instance = new SqlServerStandIn(Slash < 0 ? "MSSQLSERVER" : Source.Substring(Slash + 1));
            // Integrated Security=SSPI is let in without any check of the Windows account, where
            // SQL Server needs a login for it.
            if (String.Compare(Value("Integrated Security"), "SSPI", true) != 0)
            {
                string Password;
                if (!Instance.Logins.TryGetValue(Value("User ID"), out Password) || Password == null || Password != Value("Password"))
                    throw new OleDbException("Login failed for user '" + Value("User ID") + "'.");
            }

            if (!Instance.Catalogs.ContainsKey(Catalog))
                throw new OleDbException("Cannot open database \"" + Catalog + "\" requested by the login. The login failed.");

            Server = Instance;
        }

        public void Close()
        {
            Server = null;
        }

        public DataTable GetOleDbSchemaTable(Guid Schema, object[] Restrictions)
        {
            SqlServerStandIn.Database Db = OpenDatabase();
            DataTable Result = new DataTable();
            // Only these four schemas give rows, with fewer columns than the provider returns; any
            // other schema gives an empty table.
            if (Schema == OleDbSchemaGuid.Tables)
            {
                AddColumns(Result, "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE");
                foreach (string Table in Db.Tables.Keys)
                    AddRow(Result, Restrictions, Catalog, "dbo", Table, "TABLE");
            }
            else if (Schema == OleDbSchemaGuid.Columns)
            {
                AddColumns(Result, "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME");
                foreach (KeyValuePair<string, SqlServerStandIn.Table> Table in Db.Tables)
                    foreach (string Column in Table.Value.Columns)
                        AddRow(Result, Restrictions, Catalog, "dbo", Table.Key, Column);
            }
            else if (Schema == OleDbSchemaGuid.Procedures)
            {
                AddColumns(Result, "PROCEDURE_CATALOG", "PROCEDURE_SCHEMA", "PROCEDURE_NAME", "PROCEDURE_TYPE");
                foreach (string Procedure in Db.Procedures)
                    AddRow(Result, Restrictions, Catalog, "dbo", Procedure + ";1", 2);
            }
            else if (Schema == OleDbSchemaGuid.Indexes)
            {
                AddColumns(Result, "TABLE_CATALOG", "TABLE_SCHEMA", "INDEX_NAME", "TYPE", "TABLE_NAME");
                foreach (KeyValuePair<string, SqlServerStandIn.Table> Table in Db.Tables)
                    foreach (string Index in Table.Value.Indexes)
                        AddRow(Result, Restrictions, Catalog, "dbo", Index, 1, Table.Key);
            }
            return Result;
        }

        internal SqlServerStandIn.Database OpenDatabase()
        {
            if (Server == null)
                throw new InvalidOperationException("The connection's current state is closed.");

            Server.Sync();
            return Server.Catalogs[Catalog];
        }

        // Value of a "Name=value" part of the connection string, "" when missing
        private string Value(string Name)
        {
            foreach (string Part in ConnString.Split(';'))
            {
                int p = Part.IndexOf('=');
                if (p > 0 && String.Compare(Part.Substring(0, p).Trim(), Name, true) == 0)
                    return Part.Substring(p + 1).Trim();
            }
            return "";
        }

        private static bool IsLocal(string Computer)
        {
            foreach (string Name in new string[] { "", ".", "(local)", "localhost", Environment.MachineName, Environment.GetEnvironmentVariable("COMPUTERNAME") })
            {
                if (Name != null && String.Compare(Computer, Name, true) == 0)
                    return true;
            }
            return false;
        }

        private static void AddColumns(DataTable Result, params string[] Names)
        {
            foreach (string Name in Names)
                Result.Columns.Add(Name);
        }

        // Adds the row when each restriction given matches the value in the same place
        private static void AddRow(DataTable Result, object[] Restrictions, params object[] Values)
        {
            for (int i = 0; Restrictions != null && i < Restrictions.Length && i < Values.Length; i++)
            {
                if (Restrictions[i] != null && String.Compare(Restrictions[i].ToString(), Values[i].ToString(), true) != 0)
                    return;
            }
            Result.Rows.Add(Values);
        }
    }

    public static class OleDbSchemaGuid
    {
        /// <summary>
        /// New random Guids on each run, unlike the fixed Guids of the real class, so they match
        /// only these same fields.
        /// </summary>
        public static readonly Guid Tables = Guid.NewGuid();
        public static readonly Guid Columns = Guid.NewGuid();
        public static readonly Guid Procedures = Guid.NewGuid();
        public static readonly Guid Indexes = Guid.NewGuid();
    }

    public sealed class OleDbException : System.Data.Common.DbException
    {
        internal OleDbException(string Message)
            : base(Message, unchecked((int)0x80040E14))
        {
            Source = "Microsoft OLE DB Provider for SQL Server";
        }
    }

    public sealed class OleDbTransaction
    {
        public OleDbConnection Connection { get; private set; }
    }
}
