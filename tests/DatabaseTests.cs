/*
 * Drives WebConnectDatabase against the SQL Server state that the base class sets up for each
 * test. It covers creating a catalog, queuing and running the schema SQL, upgrading the stored
 * version, and rewriting DB.UDL from command-line switches. The helpers write a local UDL and
 * connect through TryUDLConnect, split the queued SQL into statements, and reach the non-public
 * CheckRowExists by reflection to query rows. Start runs Program.Main in its own application
 * domain, so static state from one run does not reach the next, and it returns the exit code with
 * the last queued SQL.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using WebConnectDbSetup;

namespace WebConnectDbSetup.Tests
{
    public class DatabaseTests : TestMachine
    {
        /// <summary>
        /// Splits the queued SQL at each semicolon that is followed by a blank line and drops empty
        /// pieces, so the number of pieces is the number of statements.
        /// </summary>
        static string[] Statements(WebConnectDatabase Db)
        {
            return Db.GetSQLString().Split(new string[] { ";\n\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        static bool RowExists(WebConnectDatabase Db, string Sql)
        {
            // CheckRowExists is a non-public instance method, so it is looked up by name with
            // matching binding flags and its boxed result is cast back to bool.
            return (bool)typeof(WebConnectDatabase).GetMethod("CheckRowExists", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Db, new object[] { Sql });
        }

        static WebConnectDatabase NewCatalog(string Catalog)
        {
            // The UDL is written first because Connect reads it, and asserting that the catalog is
            // new makes every caller start from a fresh catalog.
            WebConnectDatabase.WriteConnectString(LocalString(Catalog));
            WebConnectDatabase Db = Connect(Catalog);
            Assert.True(Db.GetIsNewCatalog());
            return Db;
        }

        // The version that a new connection reads from the catalog
        static int StoredVersion(string Catalog)
        {
            WebConnectDatabase Db = Connect(Catalog);
            // A new connection makes the number reflect what the catalog stores, not what an
            // earlier instance holds in memory.
            Db.SetDbVersion();
            return Db.GetDbVersion();
        }

        [Fact]
        public void StartCreatesTheCatalogThenLeavesItAsItIs()
        {
            string Sql;
            // With SQLEXPRESS listed and no UDL, Start must choose that instance on this computer
            // and create a catalog that uses integrated security.
            ListInstance("SQLEXPRESS");

            Assert.Equal(0, Start(out Sql));
            Assert.Contains("CREATE TABLE User_Information", Sql);
            string ConnStr = WebConnectDatabase.ReadConnectString();
            Assert.StartsWith("Provider=SQLOLEDB;Integrated Security=SSPI;", ConnStr);
            Assert.Equal(Computer + "\\SQLEXPRESS", WebConnectDatabase.ConnStrGetDataSource(ConnStr));
            // A new catalog is stamped with version 11, the same number that UpgradeDb writes.
            Assert.Equal(11, StoredVersion(WebConnectDatabase.ConnStrGetInitialCatalog(ConnStr)));

            // A second run over the existing version 11 catalog queues no CREATE and no INSERT.
            Assert.Equal(0, Start(out Sql));
            Assert.DoesNotContain("CREATE", Sql);
            Assert.DoesNotContain("INSERT", Sql);
        }

        [Fact]
        public void CatalogSwitchMovesTheUdlToANewCatalog()
        {
            string Sql;
            // The default instance is listed this time, and /CATALOG: names the catalog that the
            // UDL moves to.
            ListInstance("MSSQLSERVER");

            Assert.Equal(0, Start(out Sql, "/CATALOG:Shop"));
            Assert.Equal("Shop", WebConnectDatabase.ConnStrGetInitialCatalog(WebConnectDatabase.ReadConnectString()));
            Assert.Equal(11, StoredVersion("Shop"));
        }

        [Fact]
        public void NewerDatabaseIsLeftAsItIs()
        {
            string Sql;
            // Stamping 12, one above the 11 the program writes, makes the database newer than the
            // program.
            Assert.True(NewCatalog("Shop").SetDBVersionExtendedProperty("12"));

            Assert.Equal(0, Start(out Sql));
            WebConnectDatabase Db = Connect("Shop");
            Db.SetDbVersion();
            // Start leaves the newer catalog alone, and the flags say newer and not in need of an
            // update, yet ReadDatabaseConfig on its own still queues the full schema.
            Assert.True(Db.GetDbNewer());
            Assert.False(Db.GetDbNeedsUpdate());
            Db.ReadDatabaseConfig();
            Assert.Contains("CREATE TABLE User_Information", Db.GetSQLString());
        }

        [Fact]
        public void SchemaIsQueuedWholeOnANewCatalogAndOnlyItsRecurringPartAfterwards()
        {
            WebConnectDatabase Db = NewCatalog("Shop");
            // Asking for the nod user adds its INSERT, checked below by VALUES ('nod'.
            Db.m_CreateNODUser = true;

            Assert.True(Db.ReadDatabaseConfig());
            string Full = Db.GetSQLString();
            Assert.Contains("CREATE TABLE User_Information", Full);
            Assert.Contains("CREATE PROC [dbo].[CheckCSs]", Full);
            // The job name and the bcp commands embed the catalog name, so Shop appears in each
            // archiving procedure call.
            Assert.Contains("@job_name=N'Shop Log Archiving'", Full);
            foreach (string Procedure in new string[] { "Log_ArchiveCleanup", "Ticket_Vault_Archive", "Active_Tickets_Archive", "DebugLog_ArchiveCleanup" })
                Assert.Contains("bcp \"exec [Shop].[dbo].[" + Procedure + "]\"", Full);
            Assert.Contains("VALUES ('nod'", Full);
            // The DB error string is the assertion message, so a failed run shows what SQL Server
            // reported.
            Assert.True(Db.ExecuteSQLs(), Db.GetDBErrorString());

            // Once the schema exists, clearing and reading again leaves seven statements, each a
            // guarded IF or an UPDATE of Domains.
            Db.ClearSetting();
            Db.ReadDatabaseConfig();
            string[] Again = Statements(Db);
            Assert.Equal(7, Again.Length);
            Assert.All(Again, s => Assert.True(s.StartsWith("IF") || s.StartsWith("UPDATE Domains"), s));
        }

        [Fact]
        public void UpgradeHashesThePasswordsOnceAndWritesVersion11()
        {
            WebConnectDatabase Db = NewCatalog("Shop");
            Db.ReadDatabaseConfig();
            Assert.True(Db.ExecuteSQLs(), Db.GetDBErrorString());
            // The expected stored form is the SHA-1 of the UTF-8 password as uppercase hex, with
            // the dashes from BitConverter removed.
            string Hash = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("<TRIAL_PASSWORD_HASH>"))).Replace("-", "");

            Db.SetDbVersion();
            // A catalog filled by the schema alone reads as version 0, so it needs an update.
            Assert.Equal(0, Db.GetDbVersion());
            Assert.True(Db.GetDbNeedsUpdate());
            Assert.True(Db.UpgradeDb(), Db.GetDBErrorString());

            Assert.Equal(11, Db.GetDbVersion());
            Assert.True(RowExists(Db, "Select Login_Name from Accounts where Password = '" + Hash + "'"));
            Assert.False(RowExists(Db, "Select Login_Name from Accounts where Password = '<TRIAL_PASSWORD_HASH>'"));
            // At 11 a second UpgradeDb returns false, and a new connection still reads 11 from the
            // catalog.
            Assert.False(Db.UpgradeDb());
            Assert.Equal(11, StoredVersion("Shop"));
        }

        [Fact]
        public void UserSwitchesMoveTheUdlToTheNewLogin()
        {
            string Sql;
            ListInstance("SQLEXPRESS");
            Assert.Equal(0, Start(out Sql));
            string Login = "Provider=SQLOLEDB;Password=pw1;Persist Security Info=True;User ID=web;Initial Catalog=" +
                WebConnectDatabase.ConnStrGetInitialCatalog(WebConnectDatabase.ReadConnectString()) + ";Data Source=" + Computer + "\\SQLEXPRESS";
            // The SQL login web does not exist yet, so the planned string must fail before Start
            // creates it.
            Assert.False(WebConnectDatabase.TestConnectionString(Login));

            // With /user and /Password, Start writes exactly this string, Persist Security Info
            // included, and the string then reaches a valid database.
            Assert.Equal(0, Start(out Sql, "/user:web", "/Password:pw1"));
            Assert.Equal(Login, WebConnectDatabase.ReadConnectString());
            Assert.True(WebConnectDatabase.IsUDLFileToValidDB());

            // A user with a computer prefix is a Windows account, so Start creates a Windows login
            // and switches the UDL back to integrated security.
            Assert.Equal(0, Start(out Sql, "/user:" + Computer + "\\web"));
            Assert.Contains("CREATE LOGIN [" + Computer + "\\web] FROM WINDOWS", Sql);
            Assert.True(WebConnectDatabase.ConnStrUseIntegratedSecurity(WebConnectDatabase.ReadConnectString()));
        }

        [Fact]
        public void FailingStatementsAreCollectedAndTheRestStillRuns()
        {
            WebConnectDatabase Db = NewCatalog("Shop");
            // Create Database fails because Shop exists, but the three CREATE TABLE statements
            // still run, which shows later when the schema no longer queues those tables or their
            // foreign keys.
            Db.PutSQLString("Create Database \"Shop\";\n\nCREATE TABLE Log(ID int);\n\nCREATE TABLE Translated_Strings(ID int);\n\nCREATE TABLE Connection_Hosts(ID int);\n\n");
            Assert.Equal(new string[] { "Create Database \"Shop\"", "\nCREATE TABLE Log(ID int)", "\nCREATE TABLE Translated_Strings(ID int)", "\nCREATE TABLE Connection_Hosts(ID int)" }, Statements(Db));

            // ExecuteSQLs returns false if a statement fails, and the collected error text keeps
            // SQL Server's already exists message.
            Assert.False(Db.ExecuteSQLs());
            Assert.Contains("already exists", Db.GetDBErrorString());
            Db.ClearSetting();
            Db.ReadDatabaseConfig();
            Assert.DoesNotContain("CREATE TABLE Log(", Db.GetSQLString());
            Assert.DoesNotContain("[FK_Log_Accounts]", Db.GetSQLString());
            Assert.DoesNotContain("[FK_Translated_Strings_Domains]", Db.GetSQLString());
            Assert.DoesNotContain("[FK_Connection_Hosts_Accounts]", Db.GetSQLString());

            Db.PutSQLString("no statement");
            Db.ShowSql(true);
            Assert.False(Db.ShowSql());
        }

        [Fact]
        public void NoUdlAndNoInstanceMeansNoConnection()
        {
            // With no UDL and no instance in the registry, neither reading the UDL nor connecting
            // by catalog name can succeed.
            WebConnectDatabase Db = new WebConnectDatabase();
            Assert.False(Db.GetDbConnectString(false));
            Assert.False(Db.TryUDLConnect("Shop"));
            Assert.False(WebConnectDatabase.IsUDLFileToValidDB());
        }
    }
}
