// Stand-in for the OleDb command, parameters and reader, run by the SQL Server stand-in
// (SqlServerStandIn.cs). Compiled only off Windows, where Mono's OleDb is not implemented.
using System.Collections.Generic;
using System.Text;

namespace System.Data.OleDb
{
    public sealed class OleDbCommand : IDisposable
    {
        private OleDbParameterCollection Params = new OleDbParameterCollection();

        public OleDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        /// <summary>
        /// Stored only: nothing here applies the timeout or the transaction.
        /// </summary>
        public int CommandTimeout { get; set; }
        public OleDbTransaction Transaction { get; set; }

        public OleDbParameterCollection Parameters
        {
            get { return Params; }
        }

        public int ExecuteNonQuery()
        {
            OpenConnection().OpenDatabase();
            return Connection.Server.Execute(Connection.Catalog, Statement());
        }

        public OleDbDataReader ExecuteReader()
        {
            SqlServerStandIn.Database Db = OpenConnection().OpenDatabase();
            return new OleDbDataReader(Connection.Server.Query(Db, Statement()));
        }

        public void Dispose()
        {
        }

        private OleDbConnection OpenConnection()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command requires an open and available Connection. The connection's current state is closed.");
            return Connection;
        }

        // The text with each ? outside quotes replaced by the next parameter as a literal
        private string Statement()
        {
            StringBuilder Sql = new StringBuilder();
            bool Quoted = false;
            int Next = 0;
            foreach (char c in CommandText)
            {
                if (c == '\'')
                    Quoted = !Quoted;

                if (c != '?' || Quoted)
                {
                    Sql.Append(c);
                    continue;
                }

                // Parameters are written into the text as literals, strings as N'...' and other
                // values by invariant Convert.ToString, where real OleDb sends them to the
                // provider apart from the text; as with real OleDb ? markers, names are ignored
                // and order counts.
                object Value = Params.Values[Next++];
                if (Value == null || Value == DBNull.Value)
                    Sql.Append("NULL");
                else if (Value is string)
                    Sql.Append("N'" + ((string)Value).Replace("'", "''") + "'");
                else
                    Sql.Append(Convert.ToString(Value, Globalization.CultureInfo.InvariantCulture));
            }
            return Sql.ToString();
        }
    }

    public sealed class OleDbParameterCollection
    {
        internal List<object> Values = new List<object>();

        public void AddWithValue(string Name, object Value)
        {
            Values.Add(Value);
        }

        public void Clear()
        {
            Values.Clear();
        }
    }

    public sealed class OleDbDataReader
    {
        private List<object[]> Rows;
        private int Row = -1;

        internal OleDbDataReader(List<object[]> Result)
        {
            Rows = Result;
        }

        public object this[int Ordinal]
        {
            get { return Rows[Row][Ordinal]; }
        }

        public bool Read()
        {
            return ++Row < Rows.Count;
        }

        public void Close()
        {
        }
    }
}
