/*
 * Parses the command line, then drives the shared WebConnectDatabase object through the setup in a
 * fixed order. It connects through the UDL data, switches to the catalog named by /catalog, and
 * checks whether the database is newer. When it is not, it runs the queued SQL and upgrades, and
 * it adds a login for /user. Then come the optional IIS, /iistest and /rights steps and a last
 * check of the UDL file. Each SQL batch goes through RunSql, which may first let the user edit it
 * in SqlDialog. A failed connection, catalog switch or final UDL check exits with 1; other
 * failures only show a message and the run goes on.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using WebConnectDbSetup.Dialogs;

namespace WebConnectDbSetup
{
    /// <summary>
    /// The start: runs the setup jobs in order, as the switches ask. Switches are /name or
    /// /name:value, in any case.
    /// </summary>
    public static class Program
    {
        private static WebConnectDatabase WebDB;

        [STAThread]
        public static int Main(string[] args)
        {
            // Keys compare without regard to case, so /NOD and /nod are one switch; a switch given
            // twice keeps its last value.
            Hashtable Switches = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                // Splits at the first colon: "/catalog:Shop" gives key "catalog" and value "Shop",
                // "/user:a:b" gives "user" and "a:b", and "/nod" (p = -1) gives "nod" with "".
                // Arguments not starting with / are dropped.
                int p = arg.IndexOf(':');
                if (arg.StartsWith("/"))
                    Switches[p > 0 ? arg.Substring(1, p - 1) : arg.Substring(1)] = p > 0 ? arg.Substring(p + 1) : "";
            }

            WebDB = WebConnectDatabase.GetDataBaseInstance();
            WebDB.InitLanguage();

            String Catalog = (String)Switches["catalog"];
            // Without /catalog, the catalog is the one named in the stored connect string.
            if (!WebDB.TryUDLConnect(Catalog ?? WebConnectDatabase.ConnStrGetInitialCatalog(WebConnectDatabase.ReadConnectString())))
            {
                Show("NoConnection", "Could not connect to the database server.");
                return 1;
            }

            // SetInitialCatalog is tried only when /catalog was given and names a catalog other
            // than the connected one, compared ignoring case.
            if (Catalog != null && String.Compare(Catalog, WebDB.GetInitialCatalog(), true) != 0 && !WebDB.SetInitialCatalog(Catalog))
            {
                Show("NoCatalog", "Could not open or create the database " + Catalog + ".");
                return 1;
            }

            // The /dbwarning flag is passed in here; the newer-database message below is shown
            // only when ShowDBWarning() then returns true.
            WebDB.ShowDBWarning(Switches.ContainsKey("dbwarning"));
            WebDB.ClearSetting();
            WebDB.SetDbVersion();
            // A newer database gets no SQL, upgrade or login changes, but the IIS, rights and UDL
            // steps below still run.
            if (WebDB.GetDbNewer())
            {
                if (WebDB.ShowDBWarning())
                    Show("DbNewer", "The database is newer than this setup and is left as it is.");
            }
            else
            {
                WebDB.m_CreateNODUser = Switches.ContainsKey("nod");
                WebDB.ShowSql(Switches.ContainsKey("showsql"));
                WebDB.ReadDatabaseConfig();
                // An upgrade is tried only when the first batch ran: a new catalog goes straight
                // to the latest version, an existing one is upgraded only when it needs it. A
                // cancelled or failed batch skips the upgrade but not the /user step.
                if (RunSql())
                {
                    bool Upgraded = true;
                    if (WebDB.GetIsNewCatalog())
                        Upgraded = WebDB.UpgradeDbVersionToLatest();
                    else if (WebDB.GetDbNeedsUpdate())
                        Upgraded = WebDB.UpgradeDb();

                    if (!Upgraded)
                        Show("UpgradeError", "The database could not be upgraded:\n" + WebDB.GetDBErrorString());
                }

                // /user without /password gives a null password, passed as true to both calls
                // below; the connection string is rewritten only when the login batch ran.
                String User = (String)Switches["user"];
                if (User != null)
                {
                    String Password = (String)Switches["password"];
                    WebDB.ClearSetting();
                    WebDB.AddLoginAndUserToDatabase(WebDB.GetInitialCatalog(), User, Password, Password == null);
                    if (RunSql())
                    {
                        WebDB.SetConnectionStringParams(Password == null, User, Password);
                        WebDB.WriteConnectionStringWithParams();
                    }
                }
            }

            if (Switches.ContainsKey("iis"))
            {
                IISConfig Iis = new IISConfig();
                Iis.DoIt();
                if (!Iis.UpdateIIS())
                    Show("IisError", "IIS could not be configured for the service.");
            }

            if (Switches.ContainsKey("iistest"))
            {
                int TestNo;
                // A missing or non-numeric value leaves TestNo at 0.
                Int32.TryParse((String)Switches["iistest"], out TestNo);
                new IISConfig().Test(TestNo);
            }

            if (Switches.ContainsKey("rights") && !WebConnectDatabase.AddIUSRRightsToFolder(WebConnectDatabase.Get_IUSR(true)))
                Show("RightsError", "The internet user could not be given rights on the config files.");

            // Every path past the connection and catalog checks reaches this test, so a bad UDL
            // gives exit code 1 even after a newer-database skip.
            if (!WebConnectDatabase.IsUDLFileToValidDB())
            {
                Show("UdlError", "DB.UDL does not lead to a valid database.");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Runs the queued SQL, shown first for editing when ShowSql() is set. False when the dialog
        /// was cancelled or a statement failed; a failure is shown.
        /// </summary>
        private static bool RunSql()
        {
            // With /showsql the edited text replaces the queued SQL before it runs; Cancel returns
            // false with nothing run.
            if (WebDB.ShowSql())
            {
                SqlDialog Dialog = new SqlDialog(WebDB.GetSQLString());
                if (Dialog.ShowDialog() != DialogResult.OK)
                    return false;

                WebDB.PutSQLString(Dialog.SqlText);
            }

            if (WebDB.ExecuteSQLs())
                return true;

            Show("SqlError", "The SQL statements failed:\n" + WebDB.GetDBErrorString());
            return false;
        }

        /// <summary>
        /// The translated text of Form_Key, or English when it has none.
        /// </summary>
        internal static String Text(String Form, String Key, String English)
        {
            String Value;
            return WebConnectDatabase.GetDataBaseInstance().ReadLanguage(Form, Key, out Value) ? Value : English;
        }

        private static void Show(String Key, String English)
        {
            // Both the message and the caption come from the "Setup" section, keyed by Key and by
            // "Caption".
            MessageBox.Show(Text("Setup", Key, English), Text("Setup", "Caption", "Database setup"));
        }
    }
}
