// Stand-in for a local SQL Server instance, behind the OleDb stand-in, compiled only off Windows.
// An instance's state is the list of statements that changed it, kept in
// <SQLSERVER_STANDIN_DIR>/<INSTANCE>.sql, a line each as "catalog<TAB>statement" with backslash,
// tab, CR and LF escaped, and replayed when a connection opens. It runs only the T-SQL forms that
// the setup sends; a statement of any other form is accepted and kept but changes nothing.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    internal sealed class SqlServerStandIn
    {
        internal sealed class Table
        {
            public List<string> Columns = new List<string>();
            public List<string> Indexes = new List<string>();
            public List<Dictionary<string, string>> Rows = new List<Dictionary<string, string>>();
            public int Identity;
        }

        internal sealed class Database
        {
            public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
            public List<string> Procedures = new List<string>();
            public string Version;
        }

        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Name = @"(?:\[(?:[^\]]|\]\])+\]|""(?:[^""]|"""")+""|[\w@#]+)";
        private const string Object = @"(?<object>(?:" + Name + @"\s*\.\s*)*(?<name>" + Name + "))";
        private const string Literal = @"(?:N?'(?:[^']|'')*'|-?\d+(?:\.\d+)?|NULL)";

        public Dictionary<string, Database> Catalogs = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        // Login name and password; null for a Windows login
        public Dictionary<string, string> Logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private List<string> Jobs = new List<string>();
        private string StateFile;
        private long Length;
        private int Replayed;

        public SqlServerStandIn(string Instance)
        {
            string Folder = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR");
            if (String.IsNullOrEmpty(Folder))
                Folder = Path.Combine(Path.GetTempPath(), "sqlserver-standin");

            StateFile = Path.Combine(Folder, Instance.ToUpperInvariant() + ".sql");
            // The system catalogs start empty, and statements run in tempdb are kept and replayed
            // like any other, where SQL Server empties tempdb on each restart.
            foreach (string Catalog in new string[] { "master", "model", "msdb", "tempdb" })
                Catalogs[Catalog] = new Database();
            Sync();
        }

        // Applies what other connections kept since this one last looked
        public void Sync()
        {
            if (!File.Exists(StateFile) || new FileInfo(StateFile).Length == Length)
                return;

            string[] Lines = File.ReadAllLines(StateFile);
            for (; Replayed < Lines.Length; Replayed++)
            {
                int Tab = Lines[Replayed].IndexOf('\t');
                string Sql = Regex.Replace(Lines[Replayed].Substring(Tab + 1), @"\\(.)", delegate (Match m)
                {
                    return m.Value == @"\t" ? "\t" : m.Value == @"\r" ? "\r" : m.Value == @"\n" ? "\n" : m.Groups[1].Value;
                });
                try
                {
                    Run(Lines[Replayed].Substring(0, Tab), Sql);
                }
                catch (OleDbException)
                {
                }
            }
            Length = new FileInfo(StateFile).Length;
        }

        public int Execute(string Catalog, string Sql)
        {
            int Count = Run(Catalog, Sql);

            Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
            File.AppendAllText(StateFile, Catalog + "\t" + Sql.Replace("\\", @"\\").Replace("\t", @"\t").Replace("\r", @"\r").Replace("\n", @"\n") + "\n");
            Replayed++;
            Length = new FileInfo(StateFile).Length;
            return Count;
        }

        public List<object[]> Query(Database Db, string Sql)
        {
            List<object[]> Result = new List<object[]>();
            // Any SELECT naming fn_listextendedproperty with 'Version' gets this catalog's version
            // row, whatever the other arguments.
            if (Regex.IsMatch(Sql, @"^\s*select\b.*\bfn_listextendedproperty\s*\(\s*N?'Version'", Options))
            {
                if (Db.Version != null)
                    Result.Add(new object[] { DBNull.Value, DBNull.Value, "Version", Db.Version });
                return Result;
            }

            Match m = Regex.Match(Sql, @"^\s*select\s+(?<columns>.+?)\s+from\s+" + Object + @"(?:\s+where\s+(?<where>" + Name +
                @")\s*=\s*(?<value>" + Literal + @")(?:\s+or\s+(?<null>" + Name + @")\s+is\s+null)?)?\s*$", Options);
            // A SELECT of any other form gives no rows rather than a result or an error.
            if (!m.Success)
                return Result;

            Table From = new Table();
            if (String.Compare(Regex.Replace(m.Groups["object"].Value, @"\s", ""), "msdb.dbo.sysjobs", true) == 0)
            {
                From.Columns.Add("name");
                foreach (string Job in Jobs)
                    From.Rows.Add(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "name", Job } });
            }
            else
                From = GetTable(Db, m);

            // A column name not in the row gives DBNull instead of an invalid-column error, and
            // expressions are not evaluated.
            string[] Columns = m.Groups["columns"].Value.Trim() == "*" ? From.Columns.ToArray() : m.Groups["columns"].Value.Split(',');
            foreach (Dictionary<string, string> Row in From.Rows)
            {
                // WHERE compares the texts ignoring case, so 1 and 1.0 differ here though SQL
                // Server compares them as numbers.
                if (m.Groups["where"].Success && !Same(Cell(Row, m.Groups["where"].Value), Parse(m.Groups["value"].Value)) &&
                    !(m.Groups["null"].Success && Cell(Row, m.Groups["null"].Value) == null))
                    continue;

                object[] Values = new object[Columns.Length];
                for (int i = 0; i < Columns.Length; i++)
                    Values[i] = (object)Cell(Row, Columns[i].Trim()) ?? DBNull.Value;
                Result.Add(Values);
            }
            return Result;
        }

        private int Run(string Catalog, string Sql)
        {
            Database Db;
            if (!Catalogs.TryGetValue(Catalog, out Db))
                throw new OleDbException("Cannot open database \"" + Catalog + "\".");

            Match m = Regex.Match(Sql, @"^\s*create\s+database\s+(?<name>" + Name + @")\s*$", Options);
            if (m.Success)
            {
                string NewCatalog = Unquote(m.Groups["name"].Value);
                if (Catalogs.ContainsKey(NewCatalog))
                    throw new OleDbException("Database '" + NewCatalog + "' already exists. Choose a different database name.");
                Catalogs[NewCatalog] = new Database();
                return -1;
            }

            m = Regex.Match(Sql, @"^\s*create\s+table\s+" + Object + @"\s*\(", Options);
            if (m.Success)
            {
                string TableName = Unquote(m.Groups["name"].Value);
                if (Db.Tables.ContainsKey(TableName))
                    throw Exists(TableName);

                Table New = new Table();
                foreach (string Part in List(Sql, m.Index + m.Length))
                {
                    Match Column = Regex.Match(Part, @"^\s*(?<name>" + Name + ")", Options);
                    if (Column.Success && !Regex.IsMatch(Column.Value.Trim(), "^(constraint|primary|unique|foreign|check|index)$", Options))
                        New.Columns.Add(Unquote(Column.Groups["name"].Value));
                }
                Db.Tables[TableName] = New;
                return -1;
            }

            m = Regex.Match(Sql, @"^\s*alter\s+table\s+" + Object + @"\s+(?<drop>drop\s+column\s+)?(?(drop)|add\s+)(?<column>" + Name + ")", Options);
            if (m.Success && String.Compare(m.Groups["column"].Value, "constraint", true) != 0)
            {
                Table Altered = GetTable(Db, m);
                string Column = Unquote(m.Groups["column"].Value);
                // Adding a column that already exists drops it with its values and adds it again,
                // where SQL Server refuses a duplicate column name.
                Altered.Columns.RemoveAll(delegate (string c) { return String.Compare(c, Column, true) == 0; });
                foreach (Dictionary<string, string> Row in Altered.Rows)
                    Row.Remove(Column);
                if (!m.Groups["drop"].Success)
                    Altered.Columns.Add(Column);
                return -1;
            }

            m = Regex.Match(Sql, @"^\s*create\s+(?:unique\s+)?(?:(?:non)?clustered\s+)?index\s+(?<index>" + Name + @")\s+on\s+" + Object, Options);
            if (m.Success)
            {
                Table Indexed = GetTable(Db, m);
                if (Indexed.Indexes.Contains(Unquote(m.Groups["index"].Value)))
                    throw Exists(m.Groups["index"].Value);
                Indexed.Indexes.Add(Unquote(m.Groups["index"].Value));
                return -1;
            }

            m = Regex.Match(Sql, @"^\s*create\s+proc(?:edure)?\s+" + Object, Options);
            if (m.Success)
            {
                if (Db.Procedures.Contains(Unquote(m.Groups["name"].Value)))
                    throw Exists(m.Groups["name"].Value);
                Db.Procedures.Add(Unquote(m.Groups["name"].Value));
                return -1;
            }

            m = Regex.Match(Sql, @"^\s*update\s+" + Object + @"\s+set\s+(?<set>" + Name + @")\s*=\s*(?<value>" + Literal +
                @")\s+where\s+(?<where>" + Name + @")\s*=\s*(?<match>" + Literal + @")\s*$", Options);
            if (m.Success)
            {
                int Count = 0;
                foreach (Dictionary<string, string> Row in GetTable(Db, m).Rows)
                {
                    if (Same(Cell(Row, m.Groups["where"].Value), Parse(m.Groups["match"].Value)))
                    {
                        Row[Unquote(m.Groups["set"].Value)] = Parse(m.Groups["value"].Value);
                        Count++;
                    }
                }
                return Count;
            }

            // The forms below may stand anywhere in a batch.
            foreach (Match Login in Regex.Matches(Sql, @"drop\s+login\s+(?<name>" + Name + ")", Options))
                Logins.Remove(Unquote(Login.Groups["name"].Value));

            // Logins here are matched by pattern anywhere in the batch, even inside a string or a
            // comment, and a password is stored as the literal's text.
            foreach (Match Login in Regex.Matches(Sql, @"create\s+login\s+(?<name>" + Name + @")(?<windows>\s+from\s+windows)?(?:.*?\bpassword\s*=\s*(?<password>N?'(?:[^']|'')*'))?", Options))
                Logins[Unquote(Login.Groups["name"].Value)] = Login.Groups["windows"].Success ? null : Parse(Login.Groups["password"].Value);

            if (Regex.IsMatch(Sql, @"sp_dropextendedproperty\s+N?'Version'", Options))
                Db.Version = null;

            // Only one Version property per catalog is kept, whatever level arguments follow the
            // value.
            m = Regex.Match(Sql, @"sp_addextendedproperty\s+N?'Version'\s*,\s*(?<value>" + Literal + ")", Options);
            if (m.Success)
            {
                if (Db.Version != null)
                    throw new OleDbException("Property cannot be added. Property 'Version' already exists for 'object specified'.");
                Db.Version = Parse(m.Groups["value"].Value);
            }

            foreach (Match Job in Regex.Matches(Sql, @"sp_add_job\s+@job_name\s*=\s*(?<name>N?'(?:[^']|'')*')", Options))
                Jobs.Add(Parse(Job.Groups["name"].Value));

            MatchCollection Inserts = Regex.Matches(Sql, @"insert\s+into\s+" + Object + @"\s*\((?<columns>[^)]*)\)\s*values\s*\(", Options);
            foreach (Match Insert in Inserts)
                GetTable(Db, Insert);

            foreach (Match Insert in Inserts)
            {
                Table Into = GetTable(Db, Insert);
                string[] Columns = Insert.Groups["columns"].Value.Split(',');
                List<string> Values = List(Sql, Insert.Index + Insert.Length);
                Dictionary<string, string> Row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < Columns.Length; i++)
                    Row[Unquote(Columns[i].Trim())] = i < Values.Count ? Parse(Values[i]) : null;
                // Any table with a column named ID gets the next counter value when an insert
                // leaves ID out, whether or not the column was declared IDENTITY; the counter
                // starts at 1 for each table.
                if (Into.Columns.Exists(delegate (string c) { return String.Compare(c, "ID", true) == 0; }) && !Row.ContainsKey("ID"))
                    Row["ID"] = (++Into.Identity).ToString();
                Into.Rows.Add(Row);
            }
            return Inserts.Count > 0 ? Inserts.Count : -1;
        }

        // The comma-separated items from Start up to the ')' that closes the list
        private static List<string> List(string Sql, int Start)
        {
            List<string> Items = new List<string>();
            int Depth = 0, From = Start;
            bool Quoted = false;
            for (int i = Start; i < Sql.Length; i++)
            {
                char c = Sql[i];
                if (c == '\'')
                    Quoted = !Quoted;
                else if (Quoted)
                    continue;
                else if (c == '(')
                    Depth++;
                else if ((c == ',' && Depth == 0) || (c == ')' && Depth-- == 0))
                {
                    Items.Add(Sql.Substring(From, i - From));
                    From = i + 1;
                    if (c == ')')
                        break;
                }
            }
            return Items;
        }

        // A literal's value: the text of a quoted string, a number as written, null for anything else
        private static string Parse(string Value)
        {
            Value = Value.Trim();
            Match Quoted = Regex.Match(Value, @"^N?'((?:[^']|'')*)'$", Options);
            if (Quoted.Success)
                return Quoted.Groups[1].Value.Replace("''", "'");
            return Regex.IsMatch(Value, @"^-?\d+(?:\.\d+)?$") ? Value : null;
        }

        private static string Unquote(string Value)
        {
            if (Value.StartsWith("["))
                return Value.Substring(1, Value.Length - 2).Replace("]]", "]");
            if (Value.StartsWith("\""))
                return Value.Substring(1, Value.Length - 2).Replace("\"\"", "\"");
            return Value;
        }

        private static string Cell(Dictionary<string, string> Row, string Column)
        {
            string Value;
            return Row.TryGetValue(Unquote(Column), out Value) ? Value : null;
        }

        private static bool Same(string Value, string Other)
        {
            return Value != null && Other != null && String.Compare(Value, Other, true) == 0;
        }

        private static Table GetTable(Database Db, Match m)
        {
            Table Found;
            if (!Db.Tables.TryGetValue(Unquote(m.Groups["name"].Value), out Found))
                throw new OleDbException("Invalid object name '" + m.Groups["object"].Value + "'.");
            return Found;
        }

        private static OleDbException Exists(string Name)
        {
            return new OleDbException("There is already an object named '" + Unquote(Name) + "' in the database.");
        }
    }
}
