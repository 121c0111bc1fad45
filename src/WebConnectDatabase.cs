/*
 * Prepares a SQL Server database over OLE DB. It finds a connection string, either in a UDL file
 * or by probing locally installed instances, switches to the wanted catalog or creates it, and
 * then compares the live schema with the expected one. For every missing table, column, index,
 * default row, stored procedure and SQL Server Agent job it queues one statement. One instance
 * holds the shared state: ConnectString feeds every connection attempt, gDbConn is the single
 * connection that all checks and executions use, SqlArray is the statement queue and SqlErrors
 * collects failures. Calls depend on order: SetInitialCatalog empties the queue, so it must run
 * before ReadDatabaseConfig or AddLoginAndUserToDatabase fill it, and ExecuteSQLs then runs the
 * queue in order. Static helpers read and write the UDL file, grant the web anonymous account read
 * access to files, and load key=value language text.
 */
namespace WebConnectDbSetup
{
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text;
using System.DirectoryServices;
using System.Data;
using System.Data.OleDb;
using System.Net;

public partial class WebConnectDatabase
{
    /// <summary>
    /// Shared instance returned by GetDataBaseInstance. It is created on the first call and reused
    /// afterwards. The public constructor can still create independent instances that do not share
    /// this state.
    /// </summary>
    private static WebConnectDatabase DataBaseInstance = null;

    /// <summary>
    /// Language entries loaded by InitLanguage, in file order. ReadLanguage scans them front to
    /// back, so when a key appears twice the first entry wins.
    /// </summary>
    private ArrayList myLanguage;
    /// <summary>
    /// Queue of SQL statements. ReadDatabaseConfig, AddSql and AddLoginAndUserToDatabase append to
    /// it, PutSQLString replaces it, and ExecuteSQLs runs it in insertion order. SetInitialCatalog
    /// and ClearSetting empty it, so anything queued before those calls is lost.
    /// </summary>
    private ArrayList SqlArray;
    /// <summary>
    /// Error log filled by ExecuteSQLString. Each failure adds four entries: a separator line, the
    /// statement text, then source or message details. ExecuteSQLs and UpgradeDb clear it first and
    /// judge success by whether it is still empty.
    /// </summary>
    private ArrayList SqlErrors;
    /// <summary>
    /// Flag set by ShowSql(bool). The parameterless ShowSql only reports it while the queue holds
    /// statements.
    /// </summary>
    private bool gShowSql;
    private bool gShowDBWarning;
    private bool gUseDefaultSetting;
    /// <summary>
    /// Set to true only after SetInitialCatalog has issued a successful CREATE DATABASE. It is
    /// never reset to false, so once set it stays true for the life of the instance.
    /// </summary>
    private bool gNewCatalog;
    /// <summary>
    /// Current OLE DB connection string. TryToConnectDB always opens gDbConn with this value, and
    /// the parse helpers read Data Source, Initial Catalog and Provider from it. SetInitialCatalog
    /// swaps it temporarily while it retries and creates the catalog.
    /// </summary>
    private string ConnectString;
    private string Provider;
    private OleDbConnection gDbConn;
    /// <summary>
    /// Optional transaction. ExecuteSQLString and GetDBVersionExtendedProperty attach it to their
    /// commands only while it is non-null and still bound to a connection.
    /// </summary>
    private OleDbTransaction gDbTrans;
    /// <summary>
    /// Stored database version. 0 means none was found or it could not be parsed, -1 means there
    /// was no connection or the property read failed, and any other value is what the Version
    /// extended property held. GetDbNeedsUpdate, GetDbNewer and UpgradeDb all branch on it.
    /// </summary>
    private int gDbVersion;
    /// <summary>
    /// Credential choice used only by WriteConnectionStringWithParams. SetConnectionStringParams
    /// sets it together with UserName and Password.
    /// </summary>
    private bool UseIntegratedSecurity;
    private string UserName;
    private string Password;
    /// <summary>
    /// When true, ReadDatabaseConfig also queues the extra 'nod' login account, provided its
    /// 'Default NOD Account' user row is missing.
    /// </summary>
    public bool m_CreateNODUser;

    /// <summary>
    /// Lazily creates the shared instance on the first call. Every later call returns the same
    /// object with its queue, errors and connection intact.
    /// </summary>
    public static WebConnectDatabase GetDataBaseInstance()
    {
        if (DataBaseInstance == null)
            DataBaseInstance = new WebConnectDatabase();

        return DataBaseInstance;
    }

    /// <summary>
    /// Starts every string as empty, the version at 0 and the connection closed with no connection
    /// string. TryToConnectDB therefore returns false until a connection string is supplied.
    /// </summary>
    public WebConnectDatabase()
    {
        this.ConnectString = this.Provider = "";
        this.gShowSql = false;
        this.gShowDBWarning = false;
        this.gUseDefaultSetting = false;
        this.gNewCatalog = false;
        this.myLanguage = new ArrayList();
        this.SqlArray = new ArrayList();
        this.SqlErrors = new ArrayList();
        // The single connection object reused for the life of the instance. TryToConnectDB closes
        // and reopens it with each new ConnectString.
        this.gDbConn = new OleDbConnection();
        this.gDbTrans = null;
        this.gDbVersion = 0;
        this.UserName = this.Password = "";
        this.m_CreateNODUser = false;
    }


    //Connection string parse functions
    public static bool ConnStrUseIntegratedSecurity(String ConnString)
    {
        // Plain substring test, so it is case-sensitive and exact: "Integrated Security=SSPI"
        // matches, while "integrated security=sspi" or extra spaces around '=' do not.
        return ConnString.Contains("Integrated Security=SSPI");
    }

    public static bool ConnStrHasValidUserAndPassword(String ConnString)
    {
        // Checks only that both keys appear somewhere in the string. An empty value such as
        // "Password=;" still counts as present.
        return ConnString.Contains("User ID=") && ConnString.Contains("Password=");
    }

    public static String ConnStrGetDataSource(String ConnString)
    {
        return ConnStrGetValue(ConnString, "Data Source");
    }

    /// <summary>
    /// Drops a named-instance suffix. For example "HOST\SQLEXPRESS" gives "HOST", while "HOST"
    /// comes back unchanged.
    /// </summary>
    public static String ConnStrGetDataSourceComputer(String ConnString)
    {
        String DataSource = ConnStrGetDataSource(ConnString);
        if (DataSource.Contains(@"\"))
            DataSource = DataSource.Substring(0, DataSource.IndexOf('\\'));

        return DataSource;
    }

    public static String ConnStrGetInitialCatalog(String ConnString)
    {
        return ConnStrGetValue(ConnString, "Initial Catalog");
    }

    public static String ConnStrGetProvider(String ConnString)
    {
        return ConnStrGetValue(ConnString, "Provider");
    }

    public String GetDataSource()
    {
        return ConnStrGetDataSource(ConnectString);
    }

    /// <summary>
    /// Same trimming as ConnStrGetDataSourceComputer, applied to the instance's own ConnectString.
    /// </summary>
    public String GetDataSourceComputer()
    {
        String DataSource = ConnStrGetDataSource(ConnectString);
        if (DataSource.Contains(@"\"))
            DataSource = DataSource.Substring(0, DataSource.IndexOf('\\'));

        return DataSource;
    }

    public String GetInitialCatalog()
    {
        return ConnStrGetInitialCatalog(ConnectString);
    }

    public String GetProvider()
    {
        return ConnStrGetProvider(ConnectString);
    }

    // True if the data source computer is this computer
    public bool IsDataSourceLocalIP()
    {
        // Every failure inside the block, including DNS lookups that cannot resolve, is reported
        // as not local.
        try
        {
            // For a Data Source of "HOST\SQLEXPRESS" this yields "HOST", trimmed of surrounding
            // spaces.
            String Computer = GetDataSourceComputer().Trim();
            String HostName = Dns.GetHostName();

            // The "(local)" alias and the machine's own host name are accepted by case-insensitive
            // comparison, before any DNS lookup is tried.
            if (String.Compare(Computer, "(local)", true) == 0)
                return true;

            if (String.Compare(Computer, HostName, true) == 0)
                return true;

            // Both names are resolved through DNS, and the data source counts as local when any of
            // its addresses is a loopback address or equals one of this host's addresses.
            // "localhost", for example, resolves to loopback.
            IPHostEntry GivenHost = Dns.GetHostEntry(Computer);
            IPHostEntry LocalHost = Dns.GetHostEntry(HostName);

            foreach (IPAddress GivenIP in GivenHost.AddressList)
            {
                MyDebug("Given host IP: " + GivenIP.ToString());
                if (IPAddress.IsLoopback(GivenIP))
                    return true;

                foreach (IPAddress LocalIP in LocalHost.AddressList)
                {
                    if (GivenIP.Equals(LocalIP))
                        return true;
                }
            }
        }
        catch (Exception)
        {
            return false;
        }

        return false;
    }

    public void ShowSql(bool Show)
    {
        this.gShowSql = Show;
    }

    public bool ShowSql()
    {
        // With an empty queue this returns false whatever the flag holds, so callers never show an
        // empty SQL preview.
        if (this.SqlArray.Count == 0)
            return false;

        return this.gShowSql;
    }

    public void ShowDBWarning(bool Show)
    {
        this.gShowDBWarning = Show;
    }

    public bool ShowDBWarning()
    {
        return this.gShowDBWarning;
    }

    public void UseDefaultSetting(bool useDefault)
    {
        this.gUseDefaultSetting = useDefault;
    }

    public bool UseDefaultSetting()
    {
        return this.gUseDefaultSetting;
    }

    /// <summary>
    /// -1 (no connection or read error) never needs an update. Values 0 to 10 do, so 0 (no version
    /// stored) and 10 both return true, while 11 returns false.
    /// </summary>
    public bool GetDbNeedsUpdate()
    {
        int version = this.gDbVersion;
        if (version == -1)
            return false;
        return (version >= 0 && version < 11);
    }

    /// <summary>
    /// Complement of GetDbNeedsUpdate around the current version 11, leaving out -1. For example 12
    /// or -5 return true, while 11, 0 and -1 return false.
    /// </summary>
    public bool GetDbNewer()
    {
        int version = this.gDbVersion;
        if (version == -1)
            return false;

        return (version < 0 || version > 11);
    }

    public int GetDbVersion()
    {
        return this.gDbVersion;
    }

    public bool GetIsNewCatalog()
    {
        return this.gNewCatalog;
    }

    /// <summary>
    /// Shared config folder under CommonApplicationData. WriteConnectString, ReadConnectString and
    /// IsUDLFilePresent build the same folder and add "DB.UDL" to it.
    /// </summary>
    public static string GetConfigFolder()
    {
        String folderCommon = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(folderCommon, @"Lanlevik Data\ConnectionService\Config");
    }

    public static bool IsUDLFilePresent()
    {
        String folderCommon = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        String NewFile = Path.Combine(folderCommon, @"Lanlevik Data\ConnectionService\Config");
        NewFile = Path.Combine(NewFile, "DB.UDL");

        return File.Exists(NewFile);
    }

    // Checks if the DB Connection string doesn't use "master" or "model"
    // or "msdb" or "tempdb" as Initial Catalog
    public static bool IsUDLFileToValidDB()
    {
        // The checks run from cheapest to most expensive: file presence, a non-empty string, a
        // usable catalog name, and only then a real connection attempt.
        if (!IsUDLFilePresent())
            return false;

        String ConnStr = ReadConnectString();
        if (ConnStr.Length == 0)
            return false;

        // A missing Initial Catalog key yields "", which is rejected here.
        String ICatalog = ConnStrGetInitialCatalog(ConnStr);
        if (ICatalog.Length == 0)
            return false;

        // System catalogs are refused by case-insensitive comparison, so "Master" or "TEMPDB" also
        // fail.
        if (String.Compare(ICatalog, "master", true) == 0)
            return false;

        if (String.Compare(ICatalog, "model", true) == 0)
            return false;

        if (String.Compare(ICatalog, "msdb", true) == 0)
            return false;

        if (String.Compare(ICatalog, "tempdb", true) == 0)
            return false;

        return TestConnectionString(ConnStr);
    }

    // Return false if can't connect or Open error
    public static bool TestConnectionString(String ConnStr)
    {
        // Uses its own connection rather than gDbConn, so testing a string leaves the instance's
        // connection and state untouched.
        OleDbConnection MyConn = new OleDbConnection();
        try
        {
            MyConn.ConnectionString = ConnStr;
            // Any exception from setting the string or opening the connection is logged and
            // returns false.
            MyConn.Open();
        }
        catch (OleDbException ex)
        {
            MyDebug(String.Format("TestConnectionString: Error testing connection string, description: {0}", ex.Message));
            return false;
        }
        catch (Exception ex)
        {
            MyDebug(String.Format("TestConnectionString: Error testing connection string, description: {0}", ex.Message));
            return false;
        }

        //Return True on successfully connection
        if (MyConn.State == System.Data.ConnectionState.Open)
        {
            // The test connection is closed before returning true.
            System.Diagnostics.Debug.WriteLine("Connect Success");
            MyConn.Close();
            return true;
        }
        return false;
    }

    // Check if file exists; if true, delete it, then create a new one. 
    // Write ConnectString.
    public static bool WriteConnectString(String ConnStr)
    {
        // Rebuilds the same path that ReadConnectString reads. The folder must already exist,
        // because creating the file stream does not create folders.
        String folderCommon = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        String NewFile = Path.Combine(folderCommon, @"Lanlevik Data\ConnectionService\Config");
        NewFile = Path.Combine(NewFile, "DB.UDL");

        // An existing file is deleted first, so the new content fully replaces the old.
        if (File.Exists(NewFile))
            File.Delete(NewFile);

        FileStream FS1 = new FileStream(NewFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        // Written as Unicode (UTF-16). ReadConnectString opens the file with the same encoding, so
        // the two must change together.
        StreamWriter SW1 = new StreamWriter(FS1, System.Text.Encoding.Unicode);
        // Two header lines come before the connection string. ReadConnectString skips exactly
        // these two and takes the third line, so adding a header line would make it read the wrong
        // line.
        SW1.WriteLine("[oledb]");
        SW1.WriteLine("; Everything after this line is an OLE DB initstring");
        SW1.WriteLine(ConnStr);
        SW1.Flush();
        SW1.Close();
        FS1.Close();

        return true;

    }

    // Read the connect string from the file 
    public static String ReadConnectString()
    {
        String folderCommon = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        String NewFile = Path.Combine(folderCommon, @"Lanlevik Data\ConnectionService\Config");
        NewFile = Path.Combine(NewFile, "DB.UDL");

        // A missing file returns "" rather than failing, and callers treat "" as having no
        // connection string.
        if (File.Exists(NewFile) == false)
            return "";

        String S1;

        // Opened with Unicode encoding to match the writer.
        StreamReader SW1 = new StreamReader(NewFile, System.Text.Encoding.Unicode);
        // The first two lines are the header written by WriteConnectString. The third is the
        // connection string, or "" when the file has fewer lines.
        S1 = SW1.ReadLine(); S1 = SW1.ReadLine(); S1 = SW1.ReadLine();
        SW1.Close();

        // Converts the null that ReadLine returns for a file with fewer than three lines into "".
        return S1 ?? "";
    }

    /// <summary>
    /// Takes the connection string from the UDL file. False when the file or its string is missing.
    /// There is no Data Link dialog here, so ShowDialog is not acted on.
    /// </summary>
    public bool GetDbConnectString(bool ShowDialog)
    {
        // The parameter does not influence anything here; the result depends only on the file.
        String ConnStr = ReadConnectString();
        if (ConnStr.Length == 0)
            return false;

        // Replaces the instance's connection string only when the file supplied one. On failure
        // the previous value stays.
        ConnectString = ConnStr;
        return true;
    }

    //Try reading a UDL file, or test a default setting, false if both fails
    public bool TryUDLConnect(String CatalogName)
    {
        // These locals serve the registry fallback below, which looks for locally installed SQL
        // Server instances.
        Microsoft.Win32.RegistryKey regLM = null;
        Microsoft.Win32.RegistryKey regSQLInsts = null;
        System.Array aryInsts = null;
        System.Collections.IEnumerator aryEnum = null;
        String strInst = null;

        // Machine name used as Data Source in the fallback connection strings.
        String CurrentComputer = Environment.GetEnvironmentVariable("COMPUTERNAME");

        // The UDL path comes first. The file's string is tried as is; if that fails, the requested
        // catalog is switched to or created through SetInitialCatalog.
        if (GetDbConnectString(false))
        {
            if (TryToConnectDB(gDbConn, true))
                return true;

            // SetInitialCatalog can create the catalog when the server is reachable but the
            // database is missing.
            if (SetInitialCatalog(CatalogName))
                return true;
        }

        try
        {
            // Fallback: list instance names from the local SQL Server registry key. If the key is
            // absent, regSQLInsts is null and the resulting exception lands in the catch,
            // returning false.
            regLM = Microsoft.Win32.Registry.LocalMachine;
            regSQLInsts = regLM.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");

            WebConnectDatabase.MyDebug("TryDefaultConnect");
            // InstalledInstances is read as an array of instance names, which is enumerated below.
            aryInsts = (System.Array)regSQLInsts.GetValue("InstalledInstances");
            aryEnum = aryInsts.GetEnumerator();
            while (aryEnum.MoveNext())
            {
                strInst = (String)aryEnum.Current;
                WebConnectDatabase.MyDebug(strInst);

                // The default instance is tried with integrated security against the fixed default
                // catalog, first with provider SQLOLEDB and then with SQLOLEDB.1. The CatalogName
                // argument is not used on this path.
                if (String.Compare(strInst, "MSSQLSERVER") == 0)
                {
                    WebConnectDatabase.MyDebug("MSSQLSERVER - Found, try connect to it");
                    // Data Source is just the machine name, which addresses the default instance.
                    ConnectString = "Provider=SQLOLEDB;Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=CalterixCM" +
                        ";Data Source=" + CurrentComputer;

                    // On success the working string is persisted to the UDL file, so later runs
                    // take the UDL path first.
                    if (SetInitialCatalog("CalterixCM"))
                    {
                        WriteConnectString(ConnectString);
                        return true;
                    }

                    // Second attempt with the versioned provider name, which is kept only if the
                    // plain one failed.
                    ConnectString = "Provider=SQLOLEDB.1;Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=CalterixCM" +
                            ";Data Source=" + CurrentComputer;

                    if (SetInitialCatalog("CalterixCM"))
                    {
                        WriteConnectString(ConnectString);
                        return true;
                    }
                }

                // A named SQLEXPRESS instance is addressed as "MACHINE\SQLEXPRESS". Instance names
                // are compared case-sensitively here.
                if (String.Compare(strInst, "SQLEXPRESS") == 0)
                {
                    WebConnectDatabase.MyDebug("SQLEXPRESS - Found, try connect to it");
                    ConnectString = "Provider=SQLOLEDB;Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=CalterixCM" +
                        ";Data Source=" + CurrentComputer + @"\SQLEXPRESS";

                    if (SetInitialCatalog("CalterixCM"))
                    {
                        WriteConnectString(ConnectString);
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Every exception in the fallback, including a missing registry key or value, ends up
            // as a false result.
            Debug.WriteLine("TryDefaultConnect - Failed:" + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Resets version, queue and errors, but leaves the connection, the connection string and the
    /// flags unchanged.
    /// </summary>
    public void ClearSetting()
    {
        this.gDbVersion = 0;
        this.SqlArray.Clear();
        this.SqlErrors.Clear();
    }

    /// <summary>
    /// Collect the SQL statements needed to create or update the database
    /// </summary>
    public bool ReadDatabaseConfig()
    {
        // Placeholders for stored account passwords. They are concatenated into the INSERT text
        // for the admin, trial, account and NOD users below.
        String AdminPassword = "<ADMIN_PASSWORD_HASH>";
        String NodPassword = "<NOD_PASSWORD_HASH>";
        String TrialPassword = "<TRIAL_PASSWORD_HASH>";
        String MyAccountPassword = "<MYACCOUNT_PASSWORD_HASH>";
        // Index options shared by most CREATE INDEX statements below.
        String IndexOptions = "WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]";
        // SQL predicate shared by the ticket archive and cleanup procedures. Issue_time text is
        // rebuilt as 'yyyymmdd hh:mm:ss' from characters 1–8, 10–11, 12–13 and 14–15, so character
        // 9 is skipped as a separator. Lifetime seconds are added, and the row is expired when the
        // day difference to @crtTime exceeds the parameter. An empty or NULL Issue_time becomes
        // the zero datetime, so such rows always count as old.
        String TicketExpired = "DATEDIFF(DAY, DATEADD(SECOND, Lifetime, (CASE WHEN (Issue_time = '') THEN CAST(0 AS DATETIME) WHEN (Issue_time IS NULL) THEN CAST(0 AS DATETIME) ELSE CAST((LEFT(Issue_time, 8) + ' ' + SUBSTRING(Issue_time, 10, 2) + ':' + SUBSTRING(Issue_time, 12, 2) + ':' + SUBSTRING(Issue_time, 14, 2))AS DATETIME) END)), @crtTime) > @timeoutSessionSecondsRange  \n";
        String DbName;
        String JobCheck;
        String JobSql;

        // Without a connection every Check* helper below returns false, so the full creation
        // script is queued, which is still useful to show as SQL text.
        if (!TryToConnectDB(gDbConn, true))
            Debug.WriteLine("ReadDatabaseConfig - (No Connection)");

        // Database name with single quotes doubled, for use inside N'...' literals of the job
        // definitions and sysjobs lookups below.
        DbName = SqlLiteral(gDbConn.Database);

        //Tables
        if (!CheckTableExists("User_Information"))
        {
            // Every check below inspects the live schema and never the queue, so statements are
            // queued based on the database state before ExecuteSQLs runs any of them.
            AddSql("CREATE TABLE User_Information( \n" +
                "   ID int IDENTITY(1,1) NOT NULL, \n" +
                "   First_Name nvarchar(255) NULL, \n" +
                "   Last_Name nvarchar(255) NULL, \n" +
                "   E_Mail nvarchar(255) NULL, \n" +
                "   Company nvarchar(255) NULL, \n" +
                "   Address nvarchar(1024) NULL, \n" +
                "   City nvarchar(255) NULL, \n" +
                "   Zip_Code nvarchar(50) NULL, \n" +
                "   Telephone nvarchar(50) NULL, \n" +
                "   Country nvarchar(255) NULL, \n" +
                "   Preferred_language nvarchar(255) NULL, \n" +
                "   Status int NULL, \n" +
                "   constraint PK_User_Infor_ID primary key (ID))\n");
        }

        // Either the whole table is created, or an existing table gets the newer column added.
        if (!CheckTableExists("Accounts"))
        {
            AddSql("create table Accounts( \n" +
                "   ID int IDENTITY(1,1) NOT NULL, \n" +
                "   Login_Name nvarchar (255), \n" +
                "   Password nvarchar (255), \n" +
                "   Authentication int, \n" +
                "   Account_Type int, \n" +
                "   Valid_Until nvarchar(50), \n" +
                "   UserID int NOT NULL, \n" +
                "   Domain_ID int, \n" +
                "   ATicket_Sys_ID int, \n" +
                "   Initial_URI nvarchar(1024), \n" +
                "   Bye_URI nvarchar(1024), \n" +
                "   Status int NULL, \n" +
                "   HostsPublicByDefault bit DEFAULT ((0)),\n" +
                "   constraint PK_Accounts_ID primary key (ID))\n");
        }
        else if (!CheckFieldExists("Accounts", "HostsPublicByDefault", 0))
        {
            // Added as nullable with a default. Existing rows therefore keep NULL, and only newly
            // inserted rows get 0.
            AddSql("ALTER TABLE Accounts\n    ADD HostsPublicByDefault bit NULL DEFAULT ((0))");
        }

        // Index checks run even when the table is queued for creation in this batch. CREATE INDEX
        // is queued after CREATE TABLE, so it runs once the table exists.
        if (!CheckIndexExists("Accounts", "IDX_Accounts_Domain_ID", 0))
        {
            AddSql("CREATE NONCLUSTERED INDEX [IDX_Accounts_Domain_ID] ON [dbo].[Accounts]\n" +
                "    (\n" +
                "    [Domain_ID] ASC\n" +
                "    )" + IndexOptions + "\n");
        }

        // Unique on (Login_Name, Domain_ID). The same login name may exist in different domains,
        // as the 'admin' accounts queued below rely on.
        if (!CheckIndexExists("Accounts", "IDX_Accounts_Login_Name_Domain_ID", 0))
        {
            AddSql("CREATE UNIQUE NONCLUSTERED INDEX [IDX_Accounts_Login_Name_Domain_ID] ON [dbo].[Accounts]\n" +
                "  (\n" +
                "  [Login_Name] ASC,\n" +
                "  [Domain_ID] ASC\n" +
                "  )" + IndexOptions + "\n");
        }

        if (!CheckTableExists("Site_Information"))
        {
            AddSql("CREATE TABLE Site_Information( \n" +
                "   ID int IDENTITY(1,1) NOT NULL, \n" +
                "   Site_Name nvarchar(255) NULL, \n" +
                "   DB_Conn_Str nvarchar(1024) NULL, \n" +
                "   DOS_Limit int NULL, \n" +
                "   Enable_Unattend bit NULL, \n" +
                "   Max_Unattend int NULL, \n" +
                "   constraint PK_Site_Infor_ID primary key (ID))\n");
        }

        // Current_Load defaults to 0 when the table is created fresh, but to 70 when the column is
        // added to an existing table below.
        if (!CheckTableExists("Connection_Servers"))
        {
            AddSql("CREATE TABLE Connection_Servers(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Status int NULL,\n" +
                "   IP_Address nvarchar(255) NULL,\n" +
                "   TCP_Port int NULL,\n" +
                "   HTTP_Port int NULL,\n" +
                "   Max_Load int NULL,\n" +
                "   Min_Heartbeat int NULL,\n" +
                "   PassPhrase nvarchar(255) NULL,\n" +
                "   OpenPass int NULL,\n" +
                "   Pref_Protocol nvarchar(50) NULL,\n" +
                "   Current_Load int NULL DEFAULT ((0)),\n" +
                "   Current_Load_Updated datetime NULL,\n" +
                "   Host_Name nvarchar(255) NULL,\n" +
                "   constraint PK_Connec_Ser_ID primary key (ID))\n");
        }
        else
        {
            // Adding a nullable column with a default leaves existing rows NULL in SQL Server. The
            // UPDATE that follows therefore sets 70 explicitly, and Max_Load NULLs become 0.
            if (!CheckFieldExists("Connection_Servers", "Current_Load", 0))
            {
                AddSql("ALTER TABLE Connection_Servers\n    ADD Current_Load int NULL DEFAULT ((70))");
                AddSql("UPDATE Connection_Servers\n    SET Current_Load = 70 where Current_Load is NULL");
                AddSql("UPDATE Connection_Servers\n    SET Max_Load = 0 where Max_Load is NULL");
            }

            if (!CheckFieldExists("Connection_Servers", "Current_Load_Updated", 0))
                AddSql("ALTER TABLE Connection_Servers\n    ADD Current_Load_Updated datetime NULL");

            if (!CheckFieldExists("Connection_Servers", "Host_Name", 0))
                AddSql("ALTER TABLE Connection_Servers\n    ADD Host_Name nvarchar(255) NULL");

            // TCP_Port and HTTP_Port are queued before the Port migration below, because the
            // migration writes into them.
            if (!CheckFieldExists("Connection_Servers", "TCP_Port", 0))
                AddSql("ALTER TABLE Connection_Servers\n    ADD TCP_Port int NULL");

            if (!CheckFieldExists("Connection_Servers", "HTTP_Port", 0))
                AddSql("ALTER TABLE Connection_Servers\n    ADD HTTP_Port int NULL");

            // Moves the old single Port column into the protocol-specific columns and then drops
            // it. For example, Pref_Protocol 'http' with Port 80 gives HTTP_Port 80 and TCP_Port
            // NULL, because UPPER makes the comparison case-insensitive. Any other protocol leaves
            // both NULL.
            if (CheckFieldExists("Connection_Servers", "Port", 0))
            {
                AddSql("UPDATE Connection_SERVERS\n" +
                    "SET\t   HTTP_Port = CASE UPPER(Pref_Protocol) WHEN 'HTTP' THEN Port\n" +
                    "ELSE NULL\n" +
                    "END,\n" +
                    "TCP_Port = CASE UPPER(Pref_Protocol) WHEN 'TCP' THEN Port\n" +
                    "ELSE NULL\n" +
                    "END");
                // The drop is queued after the UPDATE, so the values are copied before the column
                // disappears.
                AddSql("ALTER TABLE Connection_Servers\nDROP COLUMN Port");
            }
        }

        // Unique on IP_Address, so two servers cannot share an address.
        if (!CheckIndexExists("Connection_Servers", "IX_Connection_Servers_IP", 0))
        {
            AddSql("CREATE UNIQUE NONCLUSTERED INDEX [IX_Connection_Servers_IP] ON [dbo].[Connection_Servers]\n" +
                "    ([IP_Address] ASC)\n" +
                "    " + IndexOptions + " \n");
        }

        // Domains form a tree through the self-referencing ParentID. A fresh table gets the column
        // and the foreign key together.
        if (!CheckTableExists("Domains"))
        {
            AddSql("CREATE TABLE Domains(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Domain_Name nvarchar(255) NULL,\n" +
                "   Billing_User int NULL,\n" +
                "   Payment_Scheme int NULL,\n" +
                "   Max_Ticket_Systems int NULL,\n" +
                "   Max_Domain_Users int NULL,\n" +
                "   Max_Domain_Hosts int NULL,\n" +
                "   Default_Ticket_Sys int NULL,\n" +
                "   Verified int NULL,\n" +
                "   Verification_Ticket nvarchar(1024) NULL,\n" +
                "   Status int NULL,\n" +
                "   ParentID int NULL,\n" +
                "   MaxHosts int NULL,\n" +
                "   EnforceValue bit NOT NULL DEFAULT ((0)),\n" +
                "   constraint PK_Domains_ID primary key (ID))\n");
            // Added WITH CHECK and then explicitly enabled by the CHECK CONSTRAINT statement. The
            // same pair is repeated for the other foreign keys below.
            AddSql("ALTER TABLE Domains WITH CHECK ADD CONSTRAINT FK_DomainsParentId_DomainsId \n" +
                "   FOREIGN KEY(ParentID) REFERENCES Domains (ID)\n");
            AddSql("ALTER TABLE Domains CHECK CONSTRAINT FK_DomainsParentId_DomainsId\n");
        }
        else
        {
            // Older tables get the column first and then the same self-referencing key. The order
            // matters because the constraint needs the column to exist.
            if (!CheckFieldExists("Domains", "ParentID", 0))
            {
                AddSql("ALTER TABLE Domains ADD ParentID int NULL");
                AddSql("ALTER TABLE Domains WITH CHECK ADD CONSTRAINT FK_DomainsParentId_DomainsId \n" +
                    "   FOREIGN KEY(ParentID) REFERENCES Domains (ID)\n");
                AddSql("ALTER TABLE Domains CHECK CONSTRAINT FK_DomainsParentId_DomainsId\n");
            }

            if (!CheckFieldExists("Domains", "MaxHosts", 0))
                AddSql("ALTER TABLE Domains ADD MaxHosts int NULL");

            // Because the column is NOT NULL with a default, SQL Server fills existing rows with 0
            // when it is added.
            if (!CheckFieldExists("Domains", "EnforceValue", 0))
                AddSql("ALTER TABLE Domains ADD EnforceValue bit NOT NULL DEFAULT((0))");
        }

        if (!CheckIndexExists("Domains", "IDX_Domains_Domain_Name", 0))
        {
            AddSql("CREATE UNIQUE NONCLUSTERED INDEX [IDX_Domains_Domain_Name] ON [dbo].[Domains]\n" +
                "    (\n" +
                "    [Domain_Name] ASC\n" +
                "    )" + IndexOptions + "\n");
        }

        // An existing table gets the poll-tracking columns below, one at a time, only when they
        // are missing.
        if (!CheckTableExists("Connection_Hosts"))
        {
            AddSql("CREATE TABLE Connection_Hosts(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Display_Name nvarchar(255) NULL,\n" +
                "   Account_ID int NULL,\n" +
                "   Host_Name nvarchar(255) NULL,\n" +
                "   Poll_Frequency int NULL,\n" +
                "   Last_Poll nvarchar(255) NULL,\n" +
                "   Status int NULL,\n" +
                "   Qualifier nvarchar(255) NULL,\n" +
                "   Public_Host int NULL,\n" +
                "   First_Poll datetime NULL DEFAULT (getdate()),\n" +
                "   ExtraInfo int NULL DEFAULT ((0)),\n" +
                "   constraint PK_Connect_Ho_ID primary key (ID))\n");
        }
        else
        {
            if (!CheckFieldExists("Connection_Hosts", "Last_Poll", 0))
                AddSql("Alter table Connection_Hosts add Last_Poll nvarchar(255) NULL \n");

            if (!CheckFieldExists("Connection_Hosts", "First_Poll", 0))
                AddSql("Alter table Connection_Hosts add First_Poll datetime NULL DEFAULT (getdate()) \n");

            if (!CheckFieldExists("Connection_Hosts", "ExtraInfo", 0))
                AddSql("Alter table Connection_Hosts add ExtraInfo int NULL DEFAULT ((0)) \n");
        }

        if (!CheckIndexExists("Connection_Hosts", "IDX_Connection_Hosts_Account_ID", 0))
        {
            AddSql("CREATE NONCLUSTERED INDEX [IDX_Connection_Hosts_Account_ID] ON [dbo].[Connection_Hosts]\n" +
                "    (\n" +
                "    [Account_ID] ASC\n" +
                "    )" + IndexOptions + "\n");
        }

        // This index has no IndexOptions, so server defaults apply.
        if (!CheckIndexExists("Connection_Hosts", "IDX_Connection_Hosts_Account_ID_Host_Name", 0))
        {
            AddSql("CREATE NONCLUSTERED INDEX [IDX_Connection_Hosts_Account_ID_Host_Name] ON [dbo].[Connection_Hosts]\n" +
                "    (\n" +
                "    [Account_ID] ASC,\n" +
                "    [Host_Name] ASC\n" +
                "    )\n");
        }

        if (!CheckIndexExists("Connection_Hosts", "IDX_Connection_Hosts_Host_Name_Status", 0))
        {
            AddSql("CREATE NONCLUSTERED INDEX [IDX_Connection_Hosts_Host_Name_Status] ON [dbo].[Connection_Hosts]\n" +
                "    (\n" +
                "    [Host_Name] ASC,\n" +
                "    [Status] ASC\n" +
                "    )" + IndexOptions + "\n");
        }

        // A fresh table gets a bigint ID. An existing table goes through the conditional widening
        // script below.
        if (!CheckTableExists("Log"))
        {
            AddSql("CREATE TABLE Log(\n" +
                "   ID bigint IDENTITY(1,1) NOT NULL,\n" +
                "   Time nvarchar(255) NULL,\n" +
                "   Event_Type int NULL,\n" +
                "   Event_Data nvarchar(1024) NULL,\n" +
                "   Account_ID int NULL,\n" +
                "   Ticket_Sys_ID int NULL,\n" +
                "   Domain_ID int NULL,\n" +
                "   constraint PK_Log_ID primary key (ID))\n");
        }
        else
        {
            // Queued every time the table exists, but it acts only while ID is still int. The
            // primary key has to be dropped before the column type can change, and is added back
            // afterwards.
            AddSql("IF (SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE  TABLE_NAME = 'Log' AND COLUMN_NAME = 'ID') = 'int'\n" +
                "BEGIN\n" +
                "   ALTER TABLE Log DROP CONSTRAINT PK_Log_ID\n" +
                "   ALTER TABLE Log ALTER COLUMN ID bigint\n" +
                "   ALTER TABLE Log ADD CONSTRAINT PK_Log_ID primary key (ID)\n" +
                "END\n");
        }

        // Index on the text Time column, which Log_ArchiveCleanup filters on.
        if (!CheckIndexExists("Log", "IX_Time", 0))
            AddSql("CREATE NONCLUSTERED INDEX [IX_Time] ON [dbo].[Log]\n(\n\t[Time] ASC\n)\n");

        if (!CheckTableExists("Ticket_System"))
        {
            AddSql("CREATE TABLE Ticket_System(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Status int NULL,\n" +
                "   Domain_ID int NULL,\n" +
                "   Ticket_Lifetime int NULL,\n" +
                "   Reissue_Lifetime int NULL,\n" +
                "   Download_Client nvarchar(1024) NULL,\n" +
                "   Provider_Auth int NULL,\n" +
                "   Provider_Sec int NULL,\n" +
                "   Consumer_Auth int NULL,\n" +
                "   Consumer_Sec int NULL,\n" +
                "   Configuration_ID int NULL,\n" +
                "   Mail_Subject nvarchar(255) NULL,\n" +
                "   Mail_Contents nvarchar(1024) NULL,\n" +
                "   Mail_Sender nvarchar(255) NULL,\n" +
                "   SMTP_Server nvarchar(1024) NULL,\n" +
                "   Autostart_Url nvarchar(1024) NULL,\n" +
                "   Log_Level int NULL,\n" +
                "   constraint PK_Ticket_Sys_ID primary key (ID))\n");
        }

        if (!CheckIndexExists("Ticket_System", "IDX_Ticket_System_Domain_ID", 0))
        {
            AddSql("CREATE NONCLUSTERED INDEX [IDX_Ticket_System_Domain_ID] ON [dbo].[Ticket_System]\n" +
                "    (\n" +
                "    [Domain_ID] ASC\n" +
                "    )" + IndexOptions + "\n");
        }

        if (!CheckTableExists("Configurations"))
        {
            AddSql("CREATE TABLE Configurations(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Domain_ID int NULL,\n" +
                "   Name nvarchar(255) NULL,\n" +
                "   Data nvarchar(1024) NULL,\n" +
                "   Status int NULL\n" +
                "   constraint PK_Configurat_ID primary key (ID))\n");
        }

        if (!CheckTableExists("Log_Levels"))
        {
            AddSql("CREATE TABLE Log_Levels(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Log_Level int NULL,\n" +
                "   Event_Type int NULL,\n" +
                "   constraint PK_Log_Levels_ID primary key (ID))\n");
        }

        // Ticket rows issued per connection server. CheckCSs and the archive and cleanup
        // procedures below read Status, Issue_time, Connect_time and Lifetime.
        if (!CheckTableExists("Active_Tickets"))
        {
            AddSql("CREATE TABLE Active_Tickets(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Status int NULL,\n" +
                "   Issuer_Account_ID int NULL,\n" +
                "   Domain_ID int NULL,\n" +
                "   Ticket_Sys_ID int NULL,\n" +
                "   Ticket_UUID nvarchar(255) NULL,\n" +
                "   Lifetime int NULL,\n" +
                "   Reissue_time int NULL,\n" +
                "   Issue_time nvarchar(255) NULL,\n" +
                "   Collect_time nvarchar(255) NULL,\n" +
                "   Connect_time nvarchar(255) NULL,\n" +
                "   Consumer_Auth int NULL,\n" +
                "   Consumer_Sec int NULL,\n" +
                "   Consumer_IP nvarchar(255) NULL,\n" +
                "   Provider_IP nvarchar(255) NULL,\n" +
                "   ConnectionServer_ID int NULL,\n" +
                "   Configuration_ID int NULL,\n" +
                "   IsNssSession bit NULL DEFAULT ((0)),\n" +
                "   ExtraInfo int NULL,\n" +
                "   constraint PK_Active_Tic_ID primary key (ID))\n");
        }

        if (!CheckIndexExists("Active_Tickets", "IDX_Active_Tickets_Ticket_UUID", 0))
        {
            AddSql("CREATE NONCLUSTERED INDEX [IDX_Active_Tickets_Ticket_UUID] ON [dbo].[Active_Tickets]\n" +
                "    (\n" +
                "    [Ticket_UUID] ASC\n" +
                "    )" + IndexOptions + "\n");
        }

        // Links tickets to connection hosts. The foreign keys below tie Ticket_ID to
        // Active_Tickets and Connection_Host_ID to Connection_Hosts.
        if (!CheckTableExists("Ticket_Vault"))
        {
            AddSql("CREATE TABLE Ticket_Vault(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Ticket_ID int NULL,\n" +
                "   Connection_Host_ID int NULL,\n" +
                "   constraint PK_Ticket_Vau_ID primary key (ID))\n");
        }

        if (!CheckIndexExists("Ticket_Vault", "IDX_Ticket_Vault_Connection_Host_ID", 0))
        {
            AddSql("CREATE NONCLUSTERED INDEX [IDX_Ticket_Vault_Connection_Host_ID] ON [dbo].[Ticket_Vault] \n" +
                "    (\n" +
                "    [Connection_Host_ID] ASC\n" +
                "    )" + IndexOptions + "\n");
        }

        if (!CheckTableExists("Translated_Strings"))
        {
            AddSql("CREATE TABLE Translated_Strings(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Name nvarchar(255) NULL,\n" +
                "   Data nvarchar(1024) NULL,\n" +
                "   Language nvarchar(255) NULL,\n" +
                "   Domain_ID int NULL,\n" +
                "   constraint PK_Trans_Stri_ID primary key (ID))\n");
        }

        if (!CheckTableExists("Error_Strings"))
        {
            AddSql("CREATE TABLE Error_Strings(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Error_Code int NULL,\n" +
                "   Language nvarchar(255) NULL,\n" +
                "   Title nvarchar(255) NULL,\n" +
                "   Error_String nvarchar(1024) NULL,\n" +
                "   Domain_id int NULL,\n" +
                "   constraint PK_Error_Stri_ID primary key (ID))\n");
        }

        // Session rows are keyed by SessionID. SessionVariables references them, and the session
        // archive and cleanup procedures measure idle time from LastAccess plus TimeoutMs.
        if (!CheckTableExists("SessionReferences"))
        {
            AddSql("CREATE TABLE SessionReferences(\n" +
                "   SessionID nvarchar(128) NOT NULL,\n" +
                "   LastAccess datetime NOT NULL,\n" +
                "   RefCount int NULL,\n" +
                "   TimeoutMs int NULL,\n" +
                "   constraint PK_SessionRef_ID primary key NONCLUSTERED (SessionID ASC))\n");
        }

        // Composite primary key (SessionID, VariableName), so each session holds at most one value
        // per name.
        if (!CheckTableExists("SessionVariables"))
        {
            AddSql("CREATE TABLE SessionVariables(\n" +
                "   SessionID nvarchar(128) NOT NULL,\n" +
                "   VariableName nvarchar(50) NOT NULL,\n" +
                "   VariableValue binary(1024) NOT NULL,\n" +
                "   CONSTRAINT PK_SessionVariables PRIMARY KEY NONCLUSTERED \n" +
                "   (SessionID ASC,    VariableName ASC))\n");
        }

        if (!CheckTableExists("Qualifiers"))
        {
            AddSql("CREATE TABLE Qualifiers(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Qualifier nvarchar(255) NULL,\n" +
                "   Timeout int NULL,\n" +
                "   constraint PK_Qualifiers_ID primary key (ID))\n");
        }

        if (!CheckTableExists("Protocols"))
        {
            AddSql("CREATE TABLE Protocols(\n" +
                "   ID int IDENTITY(1,1) NOT NULL,\n" +
                "   Protocol nvarchar(50) UNIQUE NOT NULL,\n" +
                "   Port int NOT NULL,\n" +
                "   constraint PK_Protocols_ID primary key (ID))\n");
        }

        // Name/value settings. The default rows queued later fill NumValue for three named flags.
        if (!CheckTableExists("Global_Config"))
        {
            AddSql("CREATE TABLE [dbo].[Global_Config](\n" +
                "   [Name] [nvarchar](50) NOT NULL,\n" +
                "   [StrValue] [nvarchar](max) NULL,\n" +
                "   [NumValue] [bigint] NULL,\n" +
                "   CONSTRAINT [PK_Global_Config] PRIMARY KEY CLUSTERED (\n" +
                "    [Name] ASC )\n" +
                "   WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]\n" +
                "   ) ON [PRIMARY]\n");
        }

        // Fresh tables get a bigint ID. Existing tables are widened by the script below only while
        // ID is still int.
        if (!CheckTableExists("ChapChallenges"))
        {
            AddSql("CREATE TABLE [dbo].[ChapChallenges](\n" +
                "   ID bigint IDENTITY(1,1) NOT NULL,\n" +
                "   Challenge char(32) UNIQUE NOT NULL,\n" +
                "   Issued nvarchar(255) NULL,\n" +
                "   constraint PK_ChapChallenges_ID primary key (ID))\n");
        }
        else
        {
            // Same drop-key, alter-column, re-add-key sequence as for Log.
            AddSql("IF (SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE  TABLE_NAME = 'ChapChallenges' AND COLUMN_NAME = 'ID') = 'int'\n" +
                "BEGIN\n" +
                "   ALTER TABLE ChapChallenges DROP CONSTRAINT PK_ChapChallenges_ID\n" +
                "   ALTER TABLE ChapChallenges ALTER COLUMN ID bigint\n" +
                "   ALTER TABLE ChapChallenges ADD CONSTRAINT PK_ChapChallenges_ID primary key (ID)\n" +
                "END\n");
        }

        // Debug messages with a real datetime Time column, which DebugLog_ArchiveCleanup compares
        // by day.
        if (!CheckTableExists("DebugLog"))
        {
            AddSql("CREATE TABLE DebugLog(\n" +
                "   [ID] [bigint] IDENTITY(1,1) NOT NULL,\n" +
                "   [SessionID] [varchar](128) NOT NULL,\n" +
                "   [Message] [nvarchar](1024) NOT NULL,\n" +
                "   [Message_Type] [tinyint] NOT NULL,\n" +
                "   [Message_Level] [tinyint] NOT NULL,\n" +
                "   [Time] [datetime] NOT NULL,\n" +
                "   CONSTRAINT [PK_DebugLog_ID] PRIMARY KEY (ID))\n");
        }
        else
        {
            AddSql("IF (SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE  TABLE_NAME = 'DebugLog' AND COLUMN_NAME = 'ID') = 'int'\n" +
                "BEGIN\n" +
                "   ALTER TABLE DebugLog DROP CONSTRAINT PK_DebugLog_ID\n" +
                "   ALTER TABLE DebugLog ALTER COLUMN ID bigint\n" +
                "   ALTER TABLE DebugLog ADD CONSTRAINT PK_DebugLog_ID primary key (ID)\n" +
                "END\n");
        }

        // A security server address per domain. The unique index below stops the same (Address,
        // DomainID) pair from being stored twice.
        if (!CheckTableExists("Security_Servers"))
        {
            AddSql("CREATE TABLE [dbo].[Security_Servers](\n" +
                "[ID] [int] IDENTITY(1,1) NOT NULL,\n" +
                "[Address] [nvarchar](255) NOT NULL,\n" +
                "[DomainID] [int] NOT NULL,\n" +
                "constraint PK_Security_Server_ID primary key (ID))\n");
        }

        if (!CheckIndexExists("Security_Servers", "IX_Security_Servers_AddressDomain", 0))
        {
            AddSql("CREATE UNIQUE NONCLUSTERED INDEX [IX_Security_Servers_AddressDomain] ON [dbo].[Security_Servers]\n" +
                "([Address] ASC,\n" +
                "[DomainID] ASC\n" +
                ")" + IndexOptions + "\n");
        }

        // Time index used by the DebugLog cleanup procedure.
        if (!CheckIndexExists("DebugLog", "IX_DebugLog_Time", 0))
            AddSql("CREATE NONCLUSTERED INDEX [IX_DebugLog_Time] ON [dbo].[DebugLog] \n(\n\t[Time] ASC\n)\n");

        //Foreign keys
        if (!CheckTableExists("Accounts"))
        {
            // These checks again look at the live database, not the queue. !CheckTableExists is
            // therefore true exactly when the table is being created in this same batch, so
            // foreign keys are added only together with fresh tables, and after all CREATE TABLE
            // statements in the queue.
            AddSql("ALTER TABLE Accounts  WITH CHECK ADD CONSTRAINT FK_Accounts_Domains \n" +
                "   FOREIGN KEY(Domain_ID) REFERENCES Domains (ID)\n");
            AddSql("ALTER TABLE Accounts CHECK CONSTRAINT FK_Accounts_Domains\n");
            AddSql("ALTER TABLE Accounts WITH CHECK ADD  CONSTRAINT FK_Accounts_User_Information \n" +
                "   FOREIGN KEY(UserID) REFERENCES User_Information (ID)\n");
            AddSql("ALTER TABLE Accounts CHECK CONSTRAINT FK_Accounts_User_Information\n");
        }

        // Ties each session variable to its SessionReferences row. The session cleanup procedure
        // therefore deletes variables before references.
        if (!CheckTableExists("SessionVariables"))
        {
            AddSql("ALTER TABLE SessionVariables \n" +
                "   WITH CHECK ADD  CONSTRAINT FK_SessVar_SessionID FOREIGN KEY(SessionID) REFERENCES SessionReferences (SessionID)\n");
            AddSql("ALTER TABLE SessionVariables CHECK CONSTRAINT FK_SessVar_SessionID\n");
        }

        // A fresh Active_Tickets table gets four foreign keys. An existing one only gets the newer
        // columns added in the else branch.
        if (!CheckTableExists("Active_Tickets"))
        {
            AddSql("ALTER TABLE Active_Tickets  WITH CHECK ADD  CONSTRAINT FK_Active_Tickets_Accounts\n" +
                "   FOREIGN KEY(Issuer_Account_ID) REFERENCES Accounts (ID)\n");
            AddSql("ALTER TABLE Active_Tickets CHECK CONSTRAINT FK_Active_Tickets_Accounts\n");
            AddSql("ALTER TABLE Active_Tickets  WITH CHECK ADD  CONSTRAINT FK_Active_Tickets_Configurations\n" +
                "   FOREIGN KEY(Configuration_ID) REFERENCES Configurations (ID)\n");
            AddSql("ALTER TABLE Active_Tickets CHECK CONSTRAINT FK_Active_Tickets_Configurations\n");
            AddSql("ALTER TABLE Active_Tickets  WITH CHECK ADD  CONSTRAINT FK_Active_Tickets_Domains\n" +
                "   FOREIGN KEY(Domain_ID) REFERENCES Domains (ID)\n");
            AddSql("ALTER TABLE Active_Tickets CHECK CONSTRAINT FK_Active_Tickets_Domains\n");
            AddSql("ALTER TABLE Active_Tickets  WITH CHECK ADD  CONSTRAINT FK_Active_Tickets_Ticket_System\n" +
                "   FOREIGN KEY(Ticket_Sys_ID) REFERENCES Ticket_System (ID)\n");
            AddSql("ALTER TABLE Active_Tickets CHECK CONSTRAINT FK_Active_Tickets_Ticket_System\n");
        }
        else
        {
            // Only existing tables reach this branch, because a fresh table already includes
            // IsNssSession and ExtraInfo.
            if (!CheckFieldExists("Active_Tickets", "IsNssSession", 0))
                AddSql("ALTER TABLE Active_Tickets\n    ADD IsNssSession bit NULL DEFAULT ((0))");

            if (!CheckFieldExists("Active_Tickets", "ExtraInfo", 0))
                AddSql("ALTER TABLE Active_Tickets\n   ADD ExtraInfo int NULL DEFAULT ((0))");
        }

        if (!CheckTableExists("Configurations"))
        {
            AddSql("ALTER TABLE Configurations  WITH CHECK ADD  CONSTRAINT FK_Configurations_Domains\n" +
                "   FOREIGN KEY(Domain_ID) REFERENCES Domains (ID)\n");
            AddSql("ALTER TABLE [dbo].[Configurations] CHECK CONSTRAINT [FK_Configurations_Domains]\n");
        }

        if (!CheckTableExists("Connection_Hosts"))
        {
            AddSql("ALTER TABLE [dbo].[Connection_Hosts]  WITH CHECK ADD  CONSTRAINT [FK_Connection_Hosts_Accounts]\n" +
                "   FOREIGN KEY([Account_ID]) REFERENCES [dbo].[Accounts] ([ID])\n");
            AddSql("ALTER TABLE [dbo].[Connection_Hosts] CHECK CONSTRAINT [FK_Connection_Hosts_Accounts]\n");
        }

        if (!CheckTableExists("Error_Strings"))
        {
            AddSql("ALTER TABLE [dbo].[Error_Strings]  WITH CHECK ADD  CONSTRAINT [FK_Error_Strings_Domains] \n" +
                "   FOREIGN KEY([Domain_id]) REFERENCES [dbo].[Domains] ([ID])\n");
            AddSql("ALTER TABLE [dbo].[Error_Strings] CHECK CONSTRAINT [FK_Error_Strings_Domains]\n");
        }

        if (!CheckTableExists("Log"))
        {
            AddSql("ALTER TABLE [dbo].[Log]  WITH CHECK ADD  CONSTRAINT [FK_Log_Accounts] \n" +
                "   FOREIGN KEY([Account_ID]) REFERENCES [dbo].[Accounts] ([ID])\n");
            AddSql("ALTER TABLE [dbo].[Log] CHECK CONSTRAINT [FK_Log_Accounts]\n");
        }

        if (!CheckTableExists("Ticket_System"))
        {
            AddSql("ALTER TABLE [dbo].[Ticket_System]  WITH CHECK ADD  CONSTRAINT [FK_Ticket_System_Domains]\n" +
                "   FOREIGN KEY([Domain_ID]) REFERENCES [dbo].[Domains] ([ID])\n");
            AddSql("ALTER TABLE [dbo].[Ticket_System] CHECK CONSTRAINT [FK_Ticket_System_Domains]\n");
        }

        // Two separate checks on the same table name. Both hold for a fresh Ticket_Vault, so both
        // of its foreign keys are queued.
        if (!CheckTableExists("Ticket_Vault"))
        {
            AddSql("ALTER TABLE [dbo].[Ticket_Vault]  WITH CHECK ADD  CONSTRAINT [FK_Ticket_Vault_Active_Tickets]\n" +
                "   FOREIGN KEY([Ticket_ID]) REFERENCES [dbo].[Active_Tickets] ([ID])\n");
            AddSql("ALTER TABLE [dbo].[Ticket_Vault] CHECK CONSTRAINT [FK_Ticket_Vault_Active_Tickets]\n");
        }

        if (!CheckTableExists("Ticket_Vault"))
        {
            AddSql("ALTER TABLE [dbo].[Ticket_Vault]  WITH CHECK ADD  CONSTRAINT [FK_Ticket_Vault_Connection_Hosts]\n" +
                "   FOREIGN KEY([Connection_Host_ID]) REFERENCES [dbo].[Connection_Hosts] ([ID])\n");
            AddSql("ALTER TABLE [dbo].[Ticket_Vault] CHECK CONSTRAINT [FK_Ticket_Vault_Connection_Hosts]\n");
        }

        if (!CheckTableExists("Translated_Strings"))
        {
            AddSql("ALTER TABLE [dbo].[Translated_Strings]  WITH CHECK ADD  CONSTRAINT [FK_Translated_Strings_Domains]\n" +
                "   FOREIGN KEY([Domain_ID]) REFERENCES [dbo].[Domains] ([ID])\n");
            AddSql("ALTER TABLE [dbo].[Translated_Strings] CHECK CONSTRAINT [FK_Translated_Strings_Domains]\n");
        }

        //Default rows
        if (!CheckRowExists("Select Site_Name from Site_Information where Site_Name = 'WebConnect'"))
        {
            // Default rows follow. They run after all CREATE and ALTER statements in the queue, so
            // the tables and columns exist by then.
            AddSql("INSERT INTO Site_Information\n" +
                "  (Site_Name, DB_Conn_Str, DOS_Limit, Enable_Unattend, Max_Unattend)\n" +
                "  VALUES (N'WebConnect',N' ',2000,0,0) \n");
        }

        // On a fresh database this is the first Domains insert, so it receives identity 1. Later
        // statements hard-code Domain_ID 1, Ticket system 1 and Configuration 1, and rely on that.
        if (!CheckRowExists("Select Domain_Name from Domains where Domain_Name = 'WebConnect'"))
        {
            AddSql("INSERT INTO Domains\n" +
                "  (Domain_Name, Billing_User, Payment_Scheme, Max_Ticket_Systems, Max_Domain_Users, \n" +
                "   Max_Domain_Hosts, Default_Ticket_Sys, Verified, Verification_Ticket, Status, ParentID)\n" +
                "   VALUES (N'WebConnect',1,0,1,0,0,1,1,N' ',1,NULL)\n");
        }

        // Default ticket system for domain 1, using Configuration_ID 1 and a default mail
        // template.
        if (!CheckRowExists("Select Download_Client from Ticket_System where Download_Client = 'nodwrch.exe'"))
        {
            AddSql("INSERT INTO Ticket_System\n" +
                "   (Status, Domain_ID, Ticket_Lifetime, Reissue_Lifetime, Download_Client, Provider_Auth, Provider_Sec, Consumer_Auth, Consumer_Sec, \n" +
                "   Configuration_ID, Mail_Subject, Mail_Contents, Mail_Sender, SMTP_Server, Autostart_Url, Log_Level)\n" +
                "   VALUES     (1, 1, 120, 120, N'nodwrch.exe', 1, 0, 1, 0, 1, N'Dear customer', N'Dear [greetingname],\n" +
                "   A ticket has been issued [ticket]\n" +
                "   \n" +
                "   Click here to launch the connection: [autostarturl]\n" +
                "   \n" +
                "   Kind regards,', N'bounce@mailhost.example', N'localhost', N'http://public.address.here/connectionservice/S_Ticket_Stg_1.srf?ticket_uuid=', 0)\n");
        }

        // Creates the 'admin' domain together with its configuration, ticket system, user and
        // admin account in one transaction. On a fresh database it follows WebConnect and receives
        // Domains ID 2.
        if (!CheckRowExists("Select Domain_Name from Domains where Domain_Name = 'admin'"))
        {
            // An older layout is recognised by its 'Default Admin' user. Its type 1 accounts are
            // switched to type 2 with the domain-admin start page before the new site admin is
            // added.
            if (CheckRowExists("Select First_Name from User_Information where First_Name = 'Default Admin'"))
                AddSql("UPDATE Accounts set Initial_URI = 'domainadmin.srf?status=1', Account_Type = 2 where Account_Type = 1\n");

            // @@IDENTITY is read right after each insert, so the domain ID and user ID feed the
            // rows that follow within the same batch.
            AddSql("BEGIN TRANSACTION\n" +
                "INSERT INTO Domains\n" +
                "  (Domain_Name, Billing_User, Payment_Scheme, Max_Ticket_Systems, Max_Domain_Users, \n" +
                "   Max_Domain_Hosts, Default_Ticket_Sys, Verified, Verification_Ticket, Status, ParentID)\n" +
                "   VALUES (N'admin',1,0,1,0,0,1,1,N' ',1,NULL)\n" +
                "declare @Domain_ID as integer \n" +
                "set @Domain_ID = @@IDENTITY\n" +
                "INSERT INTO Configurations\n" +
                "   (Domain_ID, Name, Data, Status)\n" +
                "   VALUES (@Domain_ID,N'config1',N'config1',1)\n" +
                "INSERT INTO Ticket_System\n" +
                "   (Status, Domain_ID, Ticket_Lifetime, Reissue_Lifetime, Download_Client, Provider_Auth, Provider_Sec, Consumer_Auth, Consumer_Sec, \n" +
                "   Configuration_ID, Mail_Subject, Mail_Contents, Mail_Sender, SMTP_Server, Autostart_Url, Log_Level)\n" +
                "   VALUES     (1, @Domain_ID, 120, 120, N'nodwrch.exe', 1, 0, 1, 0, 1, N'Dear customer', N'Dear [greetingname],\n" +
                "   A ticket has been issued [ticket]\n" +
                "   \n" +
                "   Click here to launch the connection: [autostarturl]\n" +
                "   \n" +
                "   Kind regards,', N'bounce@mailhost.example', N'localhost', N'http://public.address.here/connectionservice/S_Ticket_Stg_1.srf?ticket_uuid=', 0)\n" +
                "INSERT INTO User_Information\n" +
                "  (First_Name, Last_Name, E_Mail, Company, Address, Telephone, Country, Preferred_language, Status)\n" +
                "  VALUES (N'Default Site Admin',N' ',N' ',N' ',N' ',N' ',N' ',N' ',1)\n" +
                "declare @User_ID as integer \n" +
                "set @User_ID = @@IDENTITY\n" +
                "INSERT INTO Accounts(\n" +
                "   Login_Name, Password, Authentication, Account_Type, Valid_Until, UserID, \n" +
                "   Domain_ID, ATicket_Sys_ID, Initial_URI, Bye_URI, Status)\n" +
                "   VALUES ('admin', '" + AdminPassword + "', 0, 1, N' ', @User_ID, @Domain_ID, 1, 'admin.srf?status=1', 'login.srf', 1)\n" +
                "COMMIT TRANSACTION\n");
        }

        if (!CheckRowExists("Select Domain_Name from Domains where Domain_Name = 'mydomain'"))
        {
            // The domain, configuration and ticket-system IDs are captured through @@IDENTITY
            // after each insert and reused by the later inserts in this transaction.
            AddSql("BEGIN TRANSACTION\n" +
                "DECLARE @DomainID as int\n" +
                "DECLARE @ConfigurationID as int\n" +
                "DECLARE @TicketSystemID as int\n" +
                "DECLARE @DomainAdminID as int\n" +
                "DECLARE @UserID as int\n" +
                "DECLARE @MyaccountObfuscatedPassword as varchar(max)\n" +
                "SET @MyaccountObfuscatedPassword = '<MYACCOUNT_OBFUSCATED_PASSWORD>'\n" +
                "--create the \"mydomain\" domain\n" +
                "INSERT INTO Domains (Domain_Name, Billing_User, Payment_Scheme, Max_Ticket_Systems, Max_Domain_Users, Max_Domain_Hosts, Default_Ticket_Sys, Verified, Verification_Ticket, Status, ParentID)\n" +
                "VALUES ('mydomain', 1, 0, 1, 0, 0, 1, 1, '', 0, NULL)\n" +
                "SET @DomainID = @@IDENTITY\n" +
                "IF(@@ERROR <>0)\n" +
                "ROLLBACK TRANSACTION\n" +
                "INSERT INTO Configurations (Domain_ID, Name, Data, Status)\n" +
                "VALUES (@DomainID,N'config1',N'config1',0)\n" +
                "SET @ConfigurationID = @@IDENTITY\n" +
                "IF(@@ERROR <>0)\n" +
                "ROLLBACK TRANSACTION\n" +
                "INSERT INTO Ticket_System (Status, Domain_ID, Ticket_Lifetime, Reissue_Lifetime, Download_Client, Provider_Auth, Provider_Sec, Consumer_Auth, Consumer_Sec, Configuration_ID, Mail_Subject, Mail_Contents, Mail_Sender, SMTP_Server, Autostart_Url, Log_Level)\n" +
                "VALUES     (0, @DomainID, 120, 120, N'nodwrch.exe', 1, 0, 1, 0, @ConfigurationID, N'Dear customer', N'Dear [greetingname], A ticket has been issued [ticket] Click here to launch the connection: [autostarturl] Kind regards', N'bounce@mailhost.example', N'localhost', N'http://public.address.here/connectionservice/S_Ticket_Stg_1.srf?ticket_uuid=', 0)\n" +
                "SET @TicketSystemID = @@IDENTITY\n" +
                "IF(@@ERROR <>0)\n" +
                "ROLLBACK TRANSACTION\n" +
                "UPDATE Domains SET [Default_Ticket_Sys]=@TicketSystemID WHERE ID=@DomainID\n" +
                "IF(@@ERROR <>0)\n" +
                "ROLLBACK TRANSACTION\n" +
                "-- create the \"myaccountAdmin_DONOTENABLE\" user \n" +
                "INSERT INTO User_Information (First_Name, Last_Name, E_Mail, Company, Address, Zip_Code, City, Telephone, Country, Preferred_language, Status) \n" +
                "VALUES ('myaccountAdmin_DONOTENABLE','','','','','','','','','',0)\n" +
                "SET @DomainAdminID = @@IDENTITY\n" +
                "IF(@@ERROR <>0)\n" +
                "ROLLBACK TRANSACTION\n" +
                "INSERT INTO Accounts (Login_Name, Password, Authentication, Account_Type, Valid_Until, UserID, Domain_ID, ATicket_Sys_ID, Initial_URI, Bye_URI, Status, HostsPublicByDefault) \n" +
                "VALUES ('myaccountAdmin_DONOTENABLE',@MyaccountObfuscatedPassword,0,2,'',@DomainAdminID,@DomainID,@TicketSystemID,'domainadmin.srf?status=1','login.srf',0,0)\n" +
                "IF(@@ERROR <>0)\n" +
                "ROLLBACK TRANSACTION\n" +
                "-- create the \"myaccount\" user\n" +
                "INSERT INTO User_Information (First_Name, Last_Name, E_Mail, Company, Address, Zip_Code, City, Telephone, Country, Preferred_language, Status)\n" +
                "VALUES ('myaccount','','','','','','','','','',0)\n" +
                "SET @UserID = @@IDENTITY\n" +
                "IF(@@ERROR <>0)\n" +
                "ROLLBACK TRANSACTION\n" +
                "INSERT INTO Accounts (Login_Name, Password, Authentication, Account_Type, Valid_Until, UserID, Domain_ID, ATicket_Sys_ID, Initial_URI, Bye_URI, Status, HostsPublicByDefault) \n" +
                "VALUES ('myaccount',@MyaccountObfuscatedPassword,0,3,'',@UserID,@DomainID,@TicketSystemID,'webconnect.srf?status=1','login.srf',0,1)\n" +
                "IF(@@ERROR <>0)\n" +
                "ROLLBACK TRANSACTION\n" +
                "COMMIT TRANSACTION\n");
        }

        // Queued every run. The ParentID IS NULL filter keeps them idempotent, and the third
        // statement hangs any remaining non-admin domain under 'admin'. If no 'admin' domain
        // exists, the subquery gives NULL and nothing changes.
        AddSql("UPDATE Domains\nSET ParentID = (SELECT ID FROM Domains WHERE Domain_Name = 'admin')\nWHERE Domain_Name = 'mydomain' AND ParentID IS NULL");
        AddSql("UPDATE Domains\nSET ParentID = (SELECT ID FROM Domains WHERE Domain_Name = 'admin')\nWHERE Domain_Name = 'WebConnect' AND ParentID IS NULL");
        AddSql("UPDATE Domains\nSET ParentID = (SELECT ID FROM Domains WHERE Domain_Name = 'admin')\nWHERE Domain_Name <> 'admin' AND ParentID IS NULL");

        // Adds a domain admin in domain 1 only when neither the old nor the new default admin user
        // exists. On a fresh database this gives a second 'admin' login, in domain 1, beside the
        // one in the 'admin' domain. The unique (Login_Name, Domain_ID) index allows this.
        if (!CheckRowExists("Select First_Name from User_Information where First_Name = 'Default Admin'") &&
            !CheckRowExists("Select First_Name from User_Information where First_Name = 'Default Domain Admin'"))
        {
            AddSql("BEGIN TRANSACTION\n" +
                "INSERT INTO User_Information\n" +
                "  (First_Name, Last_Name, E_Mail, Company, Address, Telephone, Country, Preferred_language, Status)\n" +
                "  VALUES (N'Default Domain Admin',N' ',N' ',N' ',N' ',N' ',N' ',N' ',1)\n" +
                "declare @Admin_ID as integer \n" +
                "set @Admin_ID = @@IDENTITY\n" +
                "INSERT INTO Accounts(\n" +
                "   Login_Name, Password, Authentication, Account_Type, Valid_Until, UserID, \n" +
                "   Domain_ID, ATicket_Sys_ID, Initial_URI, Bye_URI, Status)\n" +
                "   VALUES ('admin', '" + AdminPassword + "', 0, 2, N' ', @Admin_ID, 1, 1, 'domainadmin.srf?status=1', 'login.srf', 1)\n" +
                "COMMIT TRANSACTION\n");
        }
        else if (CheckRowExists("Select Bye_URI from Accounts where Bye_URI = 'default.htm'"))
        {
            // With the users already present, existing accounts are only moved from the old
            // Bye_URI page to login.srf.
            AddSql("UPDATE Accounts set Bye_URI = 'login.srf' where Bye_URI = 'default.htm'\n");
        }

        // Trial login in domain 1, account type 3, created together with its user row in one
        // transaction.
        if (!CheckRowExists("Select First_Name from User_Information where First_Name = 'Default Trial'"))
        {
            AddSql("BEGIN TRANSACTION\n" +
                "INSERT INTO User_Information\n" +
                "  (First_Name, Last_Name, E_Mail, Company, Address, Telephone, Country, Preferred_language, Status)\n" +
                "  VALUES (N'Default Trial',N' ',N' ',N' ',N' ',N' ',N' ',N' ',1)\n" +
                "declare @User_ID as integer \n" +
                "set @User_ID = @@IDENTITY\n" +
                "INSERT INTO Accounts(\n" +
                "   Login_Name, Password, Authentication, Account_Type, Valid_Until, UserID, \n" +
                "   Domain_ID, ATicket_Sys_ID, Initial_URI, Bye_URI, Status)\n" +
                "   VALUES ('trial', '" + TrialPassword + "', 0, 3, N' ', @User_ID, 1, 1, 'webconnect.srf?status=1', 'login.srf', 1)\n" +
                "COMMIT TRANSACTION\n");
        }
        else if (CheckRowExists("Select Bye_URI from Accounts where Bye_URI = 'default.htm'"))
        {
            AddSql("UPDATE Accounts set Bye_URI = 'login.srf' where Bye_URI = 'default.htm'\n");
        }

        // Regular 'myaccount' login in domain 1. On a fresh database another 'myaccount' login is
        // also created in 'mydomain', and the two differ in Domain_ID.
        if (!CheckRowExists("Select First_Name from User_Information where First_Name = 'Default Account'"))
        {
            AddSql("BEGIN TRANSACTION\n" +
                "INSERT INTO User_Information\n" +
                "  (First_Name, Last_Name, E_Mail, Company, Address, Telephone, Country, Preferred_language, Status)\n" +
                "  VALUES (N'Default Account',N' ',N' ',N' ',N' ',N' ',N' ',N' ',1)\n" +
                "declare @User_ID as integer \n" +
                "set @User_ID = @@IDENTITY\n" +
                "INSERT INTO Accounts(\n" +
                "   Login_Name, Password, Authentication, Account_Type, Valid_Until, UserID, \n" +
                "   Domain_ID, ATicket_Sys_ID, Initial_URI, Bye_URI, Status)\n" +
                "   VALUES ('myaccount', '" + MyAccountPassword + "', 0, 3, N' ', @User_ID, 1, 1, 'webconnect.srf?status=1', 'login.srf', 1)\n" +
                "COMMIT TRANSACTION\n");
        }

        // The NOD account is queued only when the caller set m_CreateNODUser and its user row is
        // missing.
        if (m_CreateNODUser && !CheckRowExists("Select First_Name from User_Information where First_Name = 'Default NOD Account'"))
        {
            AddSql("BEGIN TRANSACTION\n" +
                "INSERT INTO User_Information\n" +
                "  (First_Name, Last_Name, E_Mail, Company, Address, Telephone, Country, Preferred_language, Status)\n" +
                "  VALUES (N'Default NOD Account',N' ',N' ',N' ',N' ',N' ',N' ',N' ',1)\n" +
                "declare @User_ID as integer \n" +
                "set @User_ID = @@IDENTITY\n" +
                "INSERT INTO Accounts(\n" +
                "   Login_Name, Password, Authentication, Account_Type, Valid_Until, UserID, \n" +
                "   Domain_ID, ATicket_Sys_ID, Initial_URI, Bye_URI, Status)\n" +
                "   VALUES ('nod', '" + NodPassword + "', 0, 3, N' ', @User_ID, 1, 1, 'webconnect.srf?status=1', 'login.srf', 1)\n" +
                "COMMIT TRANSACTION\n");
        }

        // Connection servers without an address are removed.
        if (CheckRowExists("SELECT ID from Connection_Servers where IP_Address = '' or IP_Address is null"))
            AddSql("DELETE from Connection_Servers \n     where IP_Address = '' or IP_Address is null");

        // Default qualifiers, each with a timeout of 30.
        if (!CheckRowExists("Select Qualifier from Qualifiers where Qualifier = 'HST'"))
            AddSql("INSERT INTO Qualifiers \n   (Qualifier, Timeout)\n   VALUES (N'HST', 30)\n");

        if (!CheckRowExists("Select Qualifier from Qualifiers where Qualifier = 'NOD'"))
            AddSql("INSERT INTO Qualifiers \n   (Qualifier, Timeout)\n   VALUES (N'NOD', 30)\n");

        // Checked against the live table, so on a fresh database this row is queued even though
        // the 'admin' block above also inserts a 'config1' row. That row belongs to the admin
        // domain, while this one gets Domain_ID 1.
        if (!CheckRowExists("Select Name from Configurations where Name = 'config1'"))
            AddSql("INSERT INTO Configurations\n   (Domain_ID, Name, Data, Status)\n   VALUES (1,N'config1',N'config1',1)\n");

        // Global_Config switches stored in NumValue: 0 for the two HTTPS settings and 1 for
        // EnabledLog.
        if (!CheckRowExists("Select Name from Global_Config where Name = 'NoHTTPSWarning'"))
            AddSql("INSERT INTO [dbo].[Global_Config]\n   ([Name], [NumValue])  \n   VALUES ('NoHTTPSWarning', 0)\n");

        if (!CheckRowExists("Select Name from Global_Config where Name = 'RequireHTTPS'"))
            AddSql("INSERT INTO [dbo].[Global_Config]\n   ([Name], [NumValue])  \n   VALUES ('RequireHTTPS', 0)\n");

        if (!CheckRowExists("Select Name from Global_Config where Name = 'EnabledLog'"))
            AddSql("INSERT INTO [dbo].[Global_Config]\n   ([Name], [NumValue])  \n   VALUES ('EnabledLog', 1)\n");

        //Connection server check
        if (!CheckStoredProcedureExists("CheckCSs"))
        {
            // Monitoring procedure. It formats now minus @parm_numtimeout minutes as
            // 'yyyymmddThhmmss', padding single digits, so 2:05:09 gives 'T020509'. For each
            // connection server, it counts status 1 tickets issued between the latest status 4
            // connect time and that cutoff. When the count exceeds @parm_numtimeout, a line is
            // added to the body, and if any server was flagged the body is sent with
            // sp_send_dbmail.
            AddSql("   CREATE PROC [dbo].[CheckCSs] \n" +
                "   @parm_profile_name varchar(256),\n" +
                "   @parm_recipients varchar(1024),\n" +
                "   @parm_timeout_in_minutes smallint,\n" +
                "   @parm_numtimeout smallint \n" +
                "   as\n" +
                "   declare @parm_subject as varchar (256)\n" +
                "   declare @parm_body as varchar (4096)\n" +
                "   select @parm_subject = 'Connection server status report'\n" +
                "   select @parm_body = 'The following connection server(s) is/are not responding to requests, please take appropriate action' + char(13) + char(10) + char(13) + char(10) \n" +
                "   declare @date as datetime\n" +
                "   declare @sdate as varchar(20)\n" +
                "   select @date = dateadd(mi,-1 * @parm_numtimeout,CURRENT_TIMESTAMP)\n" +
                "   select @sdate = cast(datepart(yyyy,@date) as char(4))\n" +
                "   if len(cast(datepart(mm,@date) as char(2))) = 1\n" +
                "   select @sdate = @sdate + '0' + cast(datepart(mm,@date) as char(1))\n" +
                "   else\n" +
                "   select @sdate = @sdate + cast(datepart(mm,@date) as char(2))\n" +
                "   if len(cast(datepart(dd,@date) as char(2))) = 1\n" +
                "   select @sdate = @sdate + '0' + cast(datepart(dd,@date) as char(1))\n" +
                "   else\n" +
                "   select @sdate = @sdate + cast(datepart(dd,@date) as char(2))\n" +
                "   select @sdate = @sdate + 'T'\n" +
                "   if len(cast(datepart(hh,@date) as char(2))) = 1\n" +
                "   select @sdate = @sdate + '0' + cast(datepart(hh,@date) as char(1))\n" +
                "   else\n" +
                "   select @sdate = @sdate + cast(datepart(hh,@date) as char(2))\n" +
                "   if len(cast(datepart(mi,@date) as char(2))) = 1\n" +
                "   select @sdate = @sdate + '0' + cast(datepart(mi,@date) as char(1))\n" +
                "   else\n" +
                "   select @sdate = @sdate + cast(datepart(mi,@date) as char(2))\n" +
                "   if len(cast(datepart(ss,@date) as char(2))) = 1\n" +
                "   select @sdate = @sdate + '0' + cast(datepart(ss,@date) as char(1))\n" +
                "   else\n" +
                "   select @sdate = @sdate + cast(datepart(ss,@date) as char(2))\n" +
                "   declare c1 cursor for select connectionserver_id, max(connect_time) as last_connect from active_tickets where status = 4 group by Connectionserver_id \n" +
                "   declare @cs_id as smallint\n" +
                "   declare @last_connect as varchar(50)\n" +
                "   declare @deadcount as smallint\n" +
                "   select @deadcount = 0\n" +
                "   open c1\n" +
                "   fetch next from c1 into @cs_id,@last_connect\n" +
                "   while @@FETCH_STATUS = 0\n" +
                "   begin\n" +
                "   declare @noconnections as smallint\n" +
                "   select @noconnections = count(*) from active_tickets where Connectionserver_id = @cs_id and status = 1 and issue_time between @last_connect and @sdate\n" +
                "   if @noconnections > @parm_numtimeout \n" +
                "   begin\n" +
                "   declare @CS_IP as varchar(255)\n" +
                "   set @deadcount = @deadcount + 1\n" +
                "   select @CS_IP = IP_ADDRESS from connection_servers where ID = @CS_ID\n" +
                "   set @parm_body = @parm_body + 'Connection server ' + @CS_IP + ' has had ' + rtrim(cast(@noconnections as char(4))) + ' timeouts since ' + @last_connect + char(13) + char(10) + char(13) + char(10) \n" +
                "   end\n" +
                "   select @last_connect, @noconnections\n" +
                "   fetch next from c1 into @cs_id,@last_connect\n" +
                "   end\n" +
                "   close c1\n" +
                "   deallocate c1\n" +
                "   if @deadcount >0 \n" +
                "   EXEC msdb.dbo.sp_send_dbmail @profile_name=@parm_profile_name,\n" +
                "   @recipients=@parm_recipients,\n" +
                "   @subject= @parm_subject ,\n" +
                "   @body= @parm_body\n");
        }

        // Looked up by the fixed job name 'CheckCSs', so a single job serves the whole server.
        if (!CheckRowExists("select * from msdb.dbo.sysjobs where name = 'CheckCSs'"))
        {
            // Agent job script in the usual transaction pattern: any failing step jumps to
            // QuitWithRollback. The job is created disabled (@enabled=0). Its schedule is daily
            // (freq_type 4), repeating every 5 minutes (freq_subday_type 4, interval 5) inside the
            // active time window.
            JobSql = "   BEGIN TRANSACTION\n" +
                "   DECLARE @ReturnCode INT\n" +
                "   SELECT @ReturnCode = 0\n" +
                "   IF NOT EXISTS (SELECT name FROM msdb.dbo.syscategories WHERE name=N'Database Maintenance' AND category_class=1)\n" +
                "   BEGIN\n" +
                "   EXEC @ReturnCode = msdb.dbo.sp_add_category @class=N'JOB', @type=N'LOCAL', @name=N'Database Maintenance'\n" +
                "   IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\n" +
                "   END\n" +
                "   DECLARE @jobId BINARY(16)\n" +
                "   EXEC @ReturnCode = msdb.dbo.sp_add_job @job_name=N'CheckCSs', \n" +
                "   @enabled=0, \n" +
                "   @notify_level_eventlog=0, \n" +
                "   @notify_level_email=0, \n" +
                "   @notify_level_netsend=0, \n" +
                "   @notify_level_page=0, \n" +
                "   @delete_level=0, \n" +
                "   @description=N'No description available.', \n" +
                "   @category_name=N'Database Maintenance', \n" +
                "   @job_id = @jobId OUTPUT\n" +
                "   IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\n" +
                "   EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Check CMs', \n" +
                "   @step_id=1, \n" +
                "   @cmdexec_success_code=0, \n" +
                "   @on_success_action=1, \n" +
                "   @on_success_step_id=0, \n" +
                "   @on_fail_action=2, \n" +
                "   @on_fail_step_id=0, \n" +
                "   @retry_attempts=0, \n" +
                "   @retry_interval=0, \n" +
                "   @os_run_priority=0, @subsystem=N'TSQL', \n" +
                "   @command=N'Exec CheckCSs @parm_profile_name = ''profile name'' , @parm_recipients = ''recipient@domain.com'',\n" +
                "   @parm_timeout_in_minutes=5, @parm_numtimeout =2', \n" +
                "   @database_name=N'CalterixCM', \n" +
                "   @flags=0\n" +
                "   IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\n" +
                "   EXEC @ReturnCode = msdb.dbo.sp_update_job @job_id = @jobId, @start_step_id = 1\n" +
                "   IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\n" +
                "   EXEC @ReturnCode = msdb.dbo.sp_add_jobschedule @job_id=@jobId, @name=N'allways', \n" +
                "   @enabled=1, \n" +
                "   @freq_type=4, \n" +
                "   @freq_interval=1,\n" +
                "   @freq_subday_type=4,\n" +
                "   @freq_subday_interval=5, \n" +
                "   @freq_relative_interval=0, \n" +
                "   @freq_recurrence_factor=0, \n" +
                "   @active_start_date=20090119, \n" +
                "   @active_end_date=99991231, \n" +
                "   @active_start_time=232000, \n" +
                "   @active_end_time=235959\n" +
                "   IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\n" +
                "   EXEC @ReturnCode = msdb.dbo.sp_add_jobserver @job_id = @jobId, @server_name = N'(local)'\n" +
                "   IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback\n" +
                "   COMMIT TRANSACTION\n" +
                "   GOTO EndSave\n" +
                "   QuitWithRollback:\n" +
                "   IF (@@TRANCOUNT > 0) ROLLBACK TRANSACTION\n" +
                "   EndSave:\n";
            // The template names the default catalog. Here the job step's database is switched to
            // the connected catalog.
            JobSql = JobSql.Replace("@database_name=N'CalterixCM'", "@database_name=N'" + DbName + "'");
            AddSql(JobSql);
        }

        // Default protocol ports used by connection servers.
        if (!CheckRowExists("Select Protocol from Protocols where Protocol = 'HTTP'"))
            AddSql("INSERT INTO Protocols\n   (Protocol, Port)\n   VALUES (N'HTTP',80)\n");

        if (!CheckRowExists("Select Protocol from Protocols where Protocol = 'TCP'"))
            AddSql("INSERT INTO Protocols\n   (Protocol, Port)\n   VALUES (N'TCP',1970)");

        if (!CheckRowExists("Select Protocol from Protocols where Protocol = 'TCP_HTTP'"))
            AddSql("INSERT INTO Protocols\n   (Protocol, Port)\n   VALUES (N'TCP_HTTP',0)");

        //Archive and cleanup stored procedures
        if (!CheckStoredProcedureExists("Ticket_Vault_Archive"))
        {
            // Returns the Ticket_Vault rows whose ticket is expired as XML. The archive job
            // exports this output with bcp before Tickets_Cleanup deletes the same rows.
            AddSql("CREATE PROCEDURE [dbo].[Ticket_Vault_Archive]  \n" +
                "    @timeoutSessionSecondsRange INT = 30/*days*/  \n" +
                "AS  \n" +
                "BEGIN  \n" +
                "SET NOCOUNT ON  \n" +
                " \n" +
                "--get current date time  \n" +
                "DECLARE @crtTime DATETIME  \n" +
                "SET @crtTime = GETUTCDATE() \n" +
                "SET @crtTime = CAST(FLOOR(CAST(@crtTime AS DECIMAL(12, 5))) AS DATETIME) \n" +
                " \n" +
                "--cleanup Ticket_Vault table  \n" +
                "SELECT *  \n" +
                "FROM Ticket_Vault  \n" +
                "WHERE EXISTS(  \n" +
                "SELECT *  \n" +
                "FROM\tActive_Tickets  \n" +
                "WHERE\t \n" +
                "Active_Tickets.ID=Ticket_Vault.Ticket_ID  \n" +
                "AND  \n" +
                TicketExpired +
                ")  \n" +
                "FOR XML AUTO, ELEMENTS  \n" +
                " \n" +
                "END  \n");
        }

        // Exports expired tickets as XML, using the TicketExpired predicate. The parameter default
        // is 30, compared as a day count.
        if (!CheckStoredProcedureExists("Active_Tickets_Archive"))
        {
            AddSql("CREATE PROCEDURE [dbo].[Active_Tickets_Archive]  \n" +
                "    @timeoutSessionSecondsRange INT = 30/*days*/  \n" +
                "AS  \n" +
                "BEGIN  \n" +
                "SET NOCOUNT ON  \n" +
                "--get current date time  \n" +
                "DECLARE @crtTime DATETIME  \n" +
                "SET\t\t@crtTime=getutcdate()  \n" +
                "SET @crtTime = CAST(FLOOR(CAST(@crtTime AS DECIMAL(12, 5))) AS DATETIME) \n" +
                " \n" +
                "--archive Active_Tickets table  \n" +
                "SELECT *  \n" +
                "FROM Active_Tickets  \n" +
                "WHERE " + TicketExpired +
                "FOR XML AUTO, ELEMENTS  \n" +
                " \n" +
                "END  \n");
        }

        // Deletes in one transaction. Ticket_Vault rows go first, because they reference
        // Active_Tickets, and deleting parents first would violate FK_Ticket_Vault_Active_Tickets.
        if (!CheckStoredProcedureExists("Tickets_Cleanup"))
        {
            // @crtTime is floored to midnight UTC: casting a datetime to decimal gives days plus a
            // fraction of a day, and FLOOR drops the fraction.
            AddSql("CREATE PROCEDURE [dbo].[Tickets_Cleanup]  \n" +
                "    @timeoutSessionSecondsRange INT = 30/*days*/  \n" +
                "AS  \n" +
                "BEGIN  \n" +
                "SET NOCOUNT ON  \n" +
                "--get current date time  \n" +
                "DECLARE @crtTime DATETIME  \n" +
                "SET\t\t@crtTime=getutcdate()  \n" +
                "SET @crtTime = CAST(FLOOR(CAST(@crtTime AS DECIMAL(12, 5))) AS DATETIME) \n" +
                " \n" +
                "BEGIN TRANSACTION \n" +
                " \n" +
                "--cleanup Ticket_Vault table  \n" +
                "DELETE  \n" +
                "FROM Ticket_Vault  \n" +
                "WHERE EXISTS(  \n" +
                "SELECT *  \n" +
                "FROM\tActive_Tickets  \n" +
                "WHERE  \n" +
                "Active_Tickets.ID=Ticket_Vault.Ticket_ID AND  \n" +
                TicketExpired +
                ")  \n" +
                " \n" +
                "--cleanup Active_Tickets table  \n" +
                "DELETE  \n" +
                "FROM Active_Tickets  \n" +
                "WHERE " + TicketExpired +
                " \n" +
                "IF (@@ERROR <> 0) BEGIN \n" +
                "PRINT 'Unexpected error occurred!' \n" +
                "ROLLBACK TRANSACTION \n" +
                "RETURN 1 \n" +
                "END \n" +
                " \n" +
                "COMMIT TRANSACTION \n" +
                "RETURN 0 \n" +
                " \n" +
                "END  \n");
        }

        // Selects and then deletes DebugLog rows older than the parameter in days, inside one
        // transaction, so the exported XML covers exactly the deleted rows. The job's bcp step
        // captures the selection.
        if (!CheckStoredProcedureExists("DebugLog_ArchiveCleanup"))
        {
            AddSql("CREATE PROCEDURE [dbo].[DebugLog_ArchiveCleanup]  \n" +
                "    @timeoutDebugLogRange INT = 30/*days*/  \n" +
                "AS  \n" +
                "BEGIN  \n" +
                "SET NOCOUNT ON  \n" +
                " \n" +
                "BEGIN TRANSACTION \n" +
                "--get current date time  \n" +
                "DECLARE @crtTime DATETIME  \n" +
                "SET\t\t@crtTime=getutcdate()  \n" +
                "SET @crtTime = CAST(FLOOR(CAST(@crtTime AS DECIMAL(12, 5))) AS DATETIME) \n" +
                "--cleanup DebugLog table  \n" +
                "SELECT *  \n" +
                "FROM DebugLog \n" +
                "WHERE  \n" +
                "DATEDIFF(DAY, (CASE WHEN (Time = '') THEN CAST(0 AS DATETIME)WHEN (Time IS NULL) THEN CAST(0 AS DATETIME) ELSE Time END), @crtTime) > @timeoutDebugLogRange  \n" +
                "FOR XML AUTO, ELEMENTS  \n" +
                " \n" +
                "DELETE \n" +
                "FROM DebugLog  \n" +
                "WHERE  \n" +
                "DATEDIFF(DAY, (CASE WHEN (Time = '') THEN CAST(0 AS DATETIME)WHEN (Time IS NULL) THEN CAST(0 AS DATETIME) ELSE Time END), @crtTime) > @timeoutDebugLogRange  \n" +
                " \n" +
                "COMMIT TRANSACTION \n" +
                "END  \n");
        }

        // Builds a 'yyyymmdd' cutoff from now minus N days and compares it as text with Log.Time.
        // Rows whose Time string sorts before the cutoff are returned as XML and then deleted, so
        // Time values are expected to start with a yyyymmdd date.
        if (!CheckStoredProcedureExists("Log_ArchiveCleanup"))
        {
            AddSql("CREATE PROCEDURE [dbo].[Log_ArchiveCleanup]  \n" +
                "    @timeoutSessionSecondsRange INT = 30/*days*/  \n" +
                "AS  \n" +
                "BEGIN  \n" +
                "SET NOCOUNT ON  \n" +
                " \n" +
                "BEGIN TRANSACTION \n" +
                " \n" +
                "declare @date as datetime  \n" +
                "declare @sdate as varchar(10)  \n" +
                "select @date = dateadd(day,-@timeoutSessionSecondsRange,CURRENT_TIMESTAMP)  \n" +
                "select @sdate = cast(datepart(yyyy,@date) as char(4))  \n" +
                " \n" +
                "if len(cast(datepart(mm,@date) as char(2))) = 1  \n" +
                "    select @sdate = @sdate + '0' + cast(datepart(mm,@date) as char(1))  \n" +
                "else  \n" +
                "select @sdate = @sdate +  cast(datepart(mm,@date) as char(2))  \n" +
                " \n" +
                "if len(cast(datepart(dd,@date) as char(2))) = 1  \n" +
                "    select @sdate = @sdate + '0' + cast(datepart(dd,@date) as char(1))  \n" +
                "else  \n" +
                "select @sdate = @sdate + cast(datepart(dd,@date) as char(2))  \n" +
                "Select * from Log where [time] < @sdate order by [id] desc for XML Auto, Elements  \n" +
                " \n" +
                "delete  from Log where [time] < @sdate  \n" +
                " \n" +
                "COMMIT TRANSACTION \n" +
                " \n" +
                " \n" +
                "END  \n");
        }

        // A session counts as expired once its idle seconds since LastAccess exceed the parameter
        // plus TimeoutMs/1000. For example, with the default 86400 and TimeoutMs 1200000, the
        // limit is 87600 seconds.
        if (!CheckStoredProcedureExists("SessionVariables_Archive"))
        {
            AddSql("CREATE PROCEDURE [dbo].[SessionVariables_Archive]  \n" +
                "    @timeoutSessionSecondsRange INT = 86400 -- = 1/*days*/ * 24 /*hours*/ * 60 /*minutes*/ * 60  \n" +
                "AS  \n" +
                "BEGIN  \n" +
                " \n" +
                "SET NOCOUNT ON  \n" +
                " \n" +
                "--get current date time  \n" +
                "DECLARE @crtTime DATETIME  \n" +
                "SET\t\t@crtTime=getutcdate()  \n" +
                "SET @crtTime = CAST(FLOOR(CAST(@crtTime AS DECIMAL(12, 5))) AS DATETIME) \n" +
                " \n" +
                "--archive SessionVariables table  \n" +
                "SELECT *  \n" +
                "FROM SessionVariables  \n" +
                "WHERE EXISTS(  \n" +
                "SELECT *  \n" +
                "FROM\tSessionReferences  \n" +
                "WHERE\tSessionReferences.SessionId=SessionVariables.SessionId AND  \n" +
                "DATEDIFF(second,  LastAccess, @crtTime) > (@timeoutSessionSecondsRange + TimeoutMS/1000)  \n" +
                ")  \n" +
                "FOR XML AUTO, ELEMENTS  \n" +
                "END  \n");
        }

        // Same expiry rule as SessionVariables_Archive, applied to the reference rows themselves.
        if (!CheckStoredProcedureExists("SessionReferences_Archive"))
        {
            AddSql("CREATE PROCEDURE [dbo].[SessionReferences_Archive]  \n" +
                "    @timeoutSessionSecondsRange INT = 86400 -- = 1/*days*/ * 24 /*hours*/ * 60 /*minutes*/ * 60  \n" +
                "AS  \n" +
                "BEGIN  \n" +
                " \n" +
                "SET NOCOUNT ON  \n" +
                " \n" +
                "--get current date time  \n" +
                "DECLARE @crtTime DATETIME  \n" +
                "SET\t\t@crtTime=getutcdate()  \n" +
                "SET @crtTime = CAST(FLOOR(CAST(@crtTime AS DECIMAL(12, 5))) AS DATETIME)  \n" +
                "--cleanup SessionReferences table  \n" +
                "SELECT *  \n" +
                "FROM SessionReferences  \n" +
                "WHERE DATEDIFF(second,  LastAccess, @crtTime) > (@timeoutSessionSecondsRange + TimeoutMS/1000)  \n" +
                "FOR XML AUTO, ELEMENTS  \n" +
                " \n" +
                "END  \n");
        }

        // Deletes variables before references, because of FK_SessVar_SessionID. It adds an hour
        // (@jobInterval) to the expiry, so with the defaults and TimeoutMs 1200000 a session is
        // removed only once it has been idle for more than 91200 seconds. It compares against
        // local time from getdate.
        if (!CheckStoredProcedureExists("Sessions_Cleanup"))
        {
            AddSql("CREATE PROCEDURE [dbo].[Sessions_Cleanup]  \n" +
                "    @timeoutSessionSecondsRange INT = 86400 -- = 1/*days*/ * 24 /*hours*/ * 60 /*minutes*/ * 60  \n" +
                "AS  \n" +
                "BEGIN  \n" +
                " \n" +
                "SET NOCOUNT ON  \n" +
                " \n" +
                "--get current date time  \n" +
                "DECLARE @crtTime DATETIME  \n" +
                "SET\t\t@crtTime=getdate()  \n" +
                "DECLARE @jobInterval INT \n" +
                "SET\t\t@jobInterval = 3600 --interval between cleaning jobs \n" +
                " \n" +
                "--cleanup SessionVariables table  \n" +
                "DELETE  \n" +
                "FROM SessionVariables  \n" +
                "WHERE EXISTS(  \n" +
                "SELECT *  \n" +
                "FROM\tSessionReferences  \n" +
                "WHERE\tSessionReferences.SessionId=SessionVariables.SessionId AND  \n" +
                "DATEDIFF(second,  LastAccess, @crtTime) > (@timeoutSessionSecondsRange + TimeoutMS/1000) + @jobInterval  \n" +
                ")  \n" +
                " \n" +
                "--cleanup SessionReferences table  \n" +
                "DELETE  \n" +
                "FROM SessionReferences  \n" +
                "WHERE DATEDIFF(second, LastAccess, @crtTime) > (@timeoutSessionSecondsRange + TimeoutMS/1000) + @jobInterval  \n" +
                " \n" +
                "END  \n");
        }

        //SQL Agent jobs
        AddSql("IF  EXISTS (SELECT job_id FROM msdb.dbo.sysjobs_view WHERE name = N'Log Archiving') \nEXEC msdb.dbo.sp_update_job @job_name=N'Log Archiving', @enabled=0 \n");

        // The job name is built exactly as the renaming below produces it, so a job created on an
        // earlier run is found and not added again.
        JobCheck = "select * from msdb.dbo.sysjobs where name = N'" + DbName + " Log Archiving'";
        if (!CheckRowExists(JobCheck))
        {
            // Two CmdExec steps. Step 1 runs Log_ArchiveCleanup through bcp into an XML file under
            // %TEMP% and then goes to the next step (on_success_action 3). Step 2 runs the rename
            // script from the install folder and quits. The job runs once a day at its start time.
            JobSql = "BEGIN TRANSACTION \n" +
                "DECLARE @ReturnCode INT \n" +
                "SELECT @ReturnCode = 0 \n" +
                "IF NOT EXISTS (SELECT name FROM msdb.dbo.syscategories WHERE name=N'[Uncategorized (Local)]' AND category_class=1) \n" +
                "BEGIN \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_category @class=N'JOB', @type=N'LOCAL', @name=N'[Uncategorized (Local)]' \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                " \n" +
                "END \n" +
                " \n" +
                "DECLARE @jobId BINARY(16) \n" +
                "EXEC @ReturnCode =  msdb.dbo.sp_add_job @job_name=N'Log Archiving CalterixCM',  \n" +
                "    @enabled=1,  \n" +
                "    @notify_level_eventlog=0,  \n" +
                "    @notify_level_email=0,  \n" +
                "    @notify_level_netsend=0,  \n" +
                "    @notify_level_page=0,  \n" +
                "    @delete_level=0,  \n" +
                "    @description=N'Archiving old log entries XML and deleting them from Log table',  \n" +
                "    @category_name=N'[Uncategorized (Local)]',  \n" +
                "    @job_id = @jobId OUTPUT \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Archiving old log entries',  \n" +
                "    @step_id=1,  \n" +
                "    @cmdexec_success_code=0,  \n" +
                "    @on_success_action=3,  \n" +
                "    @on_success_step_id=0,  \n" +
                "    @on_fail_action=2,  \n" +
                "    @on_fail_step_id=0,  \n" +
                "    @retry_attempts=0,  \n" +
                "    @retry_interval=0,  \n" +
                "    @os_run_priority=0, @subsystem=N'CmdExec',  \n" +
                "    @command=N'call bcp \"exec [" + DbName + "].[dbo].[Log_ArchiveCleanup]\" queryout \"%TEMP%\\ArchiveLogCalterixCM.xml\" -c -T',  \n" +
                "    @flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Renaming output file from previous step',  \n" +
                "    @step_id=2,  \n" +
                "    @cmdexec_success_code=0,  \n" +
                "    @on_success_action=1,  \n" +
                "    @on_success_step_id=0,  \n" +
                "    @on_fail_action=2,  \n" +
                "    @on_fail_step_id=0,  \n" +
                "    @retry_attempts=0,  \n" +
                "    @retry_interval=0,  \n" +
                "    @os_run_priority=0, @subsystem=N'CmdExec',  \n" +
                "    @command=N'Cscript.exe  \"[INSTALLED PATH]\\RenameArchive.vbs\" ArchiveLogCalterixCM /B',  \n" +
                "    @flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_update_job @job_id = @jobId, @start_step_id = 1 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobschedule @job_id=@jobId, @name=N'Clean Up log',  \n" +
                "    @enabled=1,  \n" +
                "    @freq_type=4,  \n" +
                "    @freq_interval=1,  \n" +
                "    @freq_subday_type=1,  \n" +
                "    @freq_subday_interval=0,  \n" +
                "    @freq_relative_interval=0,  \n" +
                "    @freq_recurrence_factor=0,  \n" +
                "    @active_start_date=20080716,  \n" +
                "    @active_end_date=99991231,  \n" +
                "    @active_start_time=232500,  \n" +
                "    @active_end_time=235959 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobserver @job_id = @jobId, @server_name = N'(local)' \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "COMMIT TRANSACTION \n" +
                "GOTO EndSave \n" +
                "QuitWithRollback: \n" +
                "    IF (@@TRANCOUNT > 0) ROLLBACK TRANSACTION \n" +
                "EndSave: \n";
            // Fills in the program folder for the rename script before the catalog-specific names
            // are substituted.
            JobSql = ReplaceInstalledPath(JobSql);
            JobSql = JobSql.Replace("@database_name=N'CalterixCM'", "@database_name=N'" + DbName + "'");
            // Renames the job to '<catalog> Log Archiving', which is the name JobCheck looks for.
            // If the two disagreed, every run would queue this job again.
            JobSql = JobSql.Replace("@job_name=N'Log Archiving CalterixCM'", "@job_name=N'" + DbName + " Log Archiving'");
            // Makes the output file name catalog-specific. Several catalogs on one server
            // therefore write separate archive files, and the rename script argument is changed to
            // match in the next line.
            JobSql = JobSql.Replace("CalterixCM.xml", DbName + ".xml");
            JobSql = JobSql.Replace("RenameArchive.vbs\" ArchiveLogCalterixCM /B'", "RenameArchive.vbs\" ArchiveLog" + DbName + " /B'");
            AddSql(JobSql);
        }

        // Same pattern for the ticket archiving job. The existence check uses the renamed job
        // name.
        JobCheck = "select * from msdb.dbo.sysjobs where name = N'" + DbName + " Active Tickets Archiving'";
        if (!CheckRowExists(JobCheck))
        {
            // Five steps in order: export the Ticket_Vault archive, export the Active_Tickets
            // archive, run Tickets_Cleanup in T-SQL, rename the tickets file (on_success_action 4
            // jumps to step 5), then rename the vault file. Both exports run before the delete, so
            // the XML holds the rows being removed.
            JobSql = "BEGIN TRANSACTION \n" +
                "DECLARE @ReturnCode INT \n" +
                "SELECT @ReturnCode = 0 \n" +
                "IF NOT EXISTS (SELECT name FROM msdb.dbo.syscategories WHERE name=N'[Uncategorized (Local)]' AND category_class=1) \n" +
                "BEGIN \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_category @class=N'JOB', @type=N'LOCAL', @name=N'[Uncategorized (Local)]' \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                " \n" +
                "END \n" +
                " \n" +
                "DECLARE @jobId BINARY(16) \n" +
                "EXEC @ReturnCode =  msdb.dbo.sp_add_job @job_name=N'Active Tickets Archiving CalterixCM',  \n" +
                "    @enabled=1,  \n" +
                "    @notify_level_eventlog=0,  \n" +
                "    @notify_level_email=0,  \n" +
                "    @notify_level_netsend=0,  \n" +
                "    @notify_level_page=0,  \n" +
                "    @delete_level=0,  \n" +
                "    @description=N'Archiving old active tickets XML and deleting them from Active_Tickets and Ticket_Vault tables',  \n" +
                "    @category_name=N'[Uncategorized (Local)]',  \n" +
                "    @job_id = @jobId OUTPUT \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Archiving old ticket vault entries',  \n" +
                "    @step_id=1,  \n" +
                "    @cmdexec_success_code=0,  \n" +
                "    @on_success_action=3,  \n" +
                "    @on_success_step_id=0,  \n" +
                "    @on_fail_action=2,  \n" +
                "    @on_fail_step_id=0,  \n" +
                "    @retry_attempts=0,  \n" +
                "    @retry_interval=0,  \n" +
                "    @os_run_priority=0, @subsystem=N'CmdExec',  \n" +
                "    @command=N'call bcp \"exec [" + DbName + "].[dbo].[Ticket_Vault_Archive]\" queryout \"%temp%\\TicketVaultCalterixCM.xml\" -c -T',  \n" +
                "    @flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Archiving old active tickets entries',  \n" +
                "    @step_id=2,  \n" +
                "    @cmdexec_success_code=0,  \n" +
                "    @on_success_action=3,  \n" +
                "    @on_success_step_id=0,  \n" +
                "    @on_fail_action=2,  \n" +
                "    @on_fail_step_id=0,  \n" +
                "    @retry_attempts=0,  \n" +
                "    @retry_interval=0,  \n" +
                "    @os_run_priority=0, @subsystem=N'CmdExec',  \n" +
                "    @command=N'call bcp \"exec [" + DbName + "].[dbo].[Active_Tickets_Archive]\" queryout \"%temp%\\ActiveTicketsCalterixCM.xml\" -c -T',  \n" +
                "    @flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Cleanup old ticket vault and active tickets entries',  \n" +
                "    @step_id=3,  \n" +
                "    @cmdexec_success_code=0,  \n" +
                "    @on_success_action=3,  \n" +
                "    @on_success_step_id=0,  \n" +
                "    @on_fail_action=2,  \n" +
                "    @on_fail_step_id=0,  \n" +
                "    @retry_attempts=0,  \n" +
                "    @retry_interval=0,  \n" +
                "    @os_run_priority=0, @subsystem=N'TSQL',  \n" +
                "    @command=N'exec [dbo].[Tickets_Cleanup]',  \n" +
                "    @database_name=N'CalterixCM',  \n" +
                "    @flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Rename and move active_tickets output file',  \n" +
                "    @step_id=4,  \n" +
                "    @cmdexec_success_code=0,  \n" +
                "    @on_success_action=4,  \n" +
                "    @on_success_step_id=5,  \n" +
                "    @on_fail_action=2,  \n" +
                "    @on_fail_step_id=0,  \n" +
                "    @retry_attempts=0,  \n" +
                "    @retry_interval=0,  \n" +
                "    @os_run_priority=0, @subsystem=N'CmdExec',  \n" +
                "    @command=N'Cscript.exe  \"[INSTALLED PATH]\\RenameArchive.vbs\" ActiveTicketsCalterixCM /B',  \n" +
                "    @flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Rename and move ticket_vault output file',  \n" +
                "    @step_id=5,  \n" +
                "    @cmdexec_success_code=0,  \n" +
                "    @on_success_action=1,  \n" +
                "    @on_success_step_id=0,  \n" +
                "    @on_fail_action=2,  \n" +
                "    @on_fail_step_id=0,  \n" +
                "    @retry_attempts=0,  \n" +
                "    @retry_interval=0,  \n" +
                "    @os_run_priority=0, @subsystem=N'CmdExec',  \n" +
                "    @command=N'Cscript.exe  \"[INSTALLED PATH]\\RenameArchive.vbs\" TicketVaultCalterixCM /B',  \n" +
                "    @flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_update_job @job_id = @jobId, @start_step_id = 1 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobschedule @job_id=@jobId, @name=N'Clean Up active tickets',  \n" +
                "    @enabled=1,  \n" +
                "    @freq_type=4,  \n" +
                "    @freq_interval=1,  \n" +
                "    @freq_subday_type=1,  \n" +
                "    @freq_subday_interval=0,  \n" +
                "    @freq_relative_interval=0,  \n" +
                "    @freq_recurrence_factor=0,  \n" +
                "    @active_start_date=20080716,  \n" +
                "    @active_end_date=99991231,  \n" +
                "    @active_start_time=233000,  \n" +
                "    @active_end_time=235959 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobserver @job_id = @jobId, @server_name = N'(local)' \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "COMMIT TRANSACTION \n" +
                "GOTO EndSave \n" +
                "QuitWithRollback: \n" +
                "    IF (@@TRANCOUNT > 0) ROLLBACK TRANSACTION \n" +
                "EndSave: \n";
            // After the install path is filled in, the database, job name, output file names and
            // both rename script arguments are made catalog-specific.
            JobSql = ReplaceInstalledPath(JobSql);
            JobSql = JobSql.Replace("@database_name=N'CalterixCM'", "@database_name=N'" + DbName + "'");
            JobSql = JobSql.Replace("@job_name=N'Active Tickets Archiving CalterixCM'", "@job_name=N'" + DbName + " Active Tickets Archiving'");
            JobSql = JobSql.Replace("CalterixCM.xml", DbName + ".xml");
            JobSql = JobSql.Replace("RenameArchive.vbs\" ActiveTicketsCalterixCM /B'", "RenameArchive.vbs\" ActiveTickets" + DbName + " /B'");
            JobSql = JobSql.Replace("RenameArchive.vbs\" TicketVaultCalterixCM /B'", "RenameArchive.vbs\" TicketVault" + DbName + " /B'");
            AddSql(JobSql);
        }

        // The session job has a single T-SQL step that runs Sessions_Cleanup. Its schedule repeats
        // hourly (freq_subday_type 8, interval 1) within the active time window.
        JobCheck = "select * from msdb.dbo.sysjobs where name = N'" + DbName + " Session Vars Archiving'";
        if (!CheckRowExists(JobCheck))
        {
            // The template does not contain the rename script arguments, so the two rename
            // replacements below leave the text unchanged.
            JobSql = "BEGIN TRANSACTION \n" +
                "DECLARE @ReturnCode INT  \n" +
                "SELECT @ReturnCode = 0  \n" +
                "IF NOT EXISTS (SELECT name FROM msdb.dbo.syscategories WHERE name=N'[Uncategorized (Local)]' AND category_class=1)  \n" +
                "BEGIN  \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_category @class=N'JOB', @type=N'LOCAL', @name=N'[Uncategorized (Local)]'  \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback  \n" +
                "END  \n" +
                "DECLARE @jobId BINARY(16)  \n" +
                "EXEC @ReturnCode =  msdb.dbo.sp_add_job @job_name=N'Session Vars Archiving CalterixCM',   \n" +
                "    @enabled=1,   \n" +
                "    @notify_level_eventlog=0,   \n" +
                "    @notify_level_email=0,   \n" +
                "    @notify_level_netsend=0,   \n" +
                "    @notify_level_page=0,   \n" +
                "    @delete_level=0,   \n" +
                "    @description=N'Deleting old session variables and references',   \n" +
                "    @category_name=N'[Uncategorized (Local)]',   \n" +
                "    @job_id = @jobId OUTPUT  \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback  \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Cleanup old session references and session vars entries',   \n" +
                "    @step_id=1,   \n" +
                "    @cmdexec_success_code=0,   \n" +
                "    @on_success_action=1,   \n" +
                "    @on_success_step_id=0,   \n" +
                "    @on_fail_action=2,   \n" +
                "    @on_fail_step_id=0,   \n" +
                "    @retry_attempts=0,   \n" +
                "    @retry_interval=0,   \n" +
                "    @os_run_priority=0, @subsystem=N'TSQL',   \n" +
                "    @command=N'exec [dbo].[Sessions_Cleanup]',   \n" +
                "    @database_name=N'CalterixCM',   \n" +
                "    @flags=0  \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback  \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_update_job @job_id = @jobId, @start_step_id = 1  \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback  \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobschedule @job_id=@jobId, @name=N'Clean Up session vars',   \n" +
                "    @enabled=1,   \n" +
                "    @freq_type=4,   \n" +
                "    @freq_interval=1,   \n" +
                "    @freq_subday_type=8,   \n" +
                "    @freq_subday_interval=1,   \n" +
                "    @freq_relative_interval=0,   \n" +
                "    @freq_recurrence_factor=0,   \n" +
                "    @active_start_date=20080716,   \n" +
                "    @active_end_date=99991231,   \n" +
                "    @active_start_time=233500,   \n" +
                "    @active_end_time=235959  \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback  \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobserver @job_id = @jobId, @server_name = N'(local)'  \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback  \n" +
                "COMMIT TRANSACTION  \n" +
                "GOTO EndSave  \n" +
                "QuitWithRollback: \n" +
                "    IF (@@TRANCOUNT > 0) ROLLBACK TRANSACTION  \n" +
                "EndSave:  \n";
            JobSql = ReplaceInstalledPath(JobSql);
            JobSql = JobSql.Replace("@database_name=N'CalterixCM'", "@database_name=N'" + DbName + "'");
            JobSql = JobSql.Replace("@job_name=N'Session Vars Archiving CalterixCM'", "@job_name=N'" + DbName + " Session Vars Archiving'");
            JobSql = JobSql.Replace("CalterixCM.xml", DbName + ".xml");
            JobSql = JobSql.Replace("RenameArchive.vbs\" SessionReferencesCalterixCM /B'", "RenameArchive.vbs\" SessionReferences" + DbName + " /B'");
            JobSql = JobSql.Replace("RenameArchive.vbs\" SessionVarsCalterixCM /B'", "RenameArchive.vbs\" SessionVars" + DbName + " /B'");
            AddSql(JobSql);
        }

        // DebugLog job, following the same export-then-rename pattern as the Log job.
        JobCheck = "select * from msdb.dbo.sysjobs where name = N'" + DbName + " DebugLog Archiving'";
        if (!CheckRowExists(JobCheck))
        {
            // Step 1 exports and deletes through DebugLog_ArchiveCleanup via bcp, and step 2
            // renames the file. The schedule runs daily at its start time.
            JobSql = "BEGIN TRANSACTION \n" +
                "DECLARE @ReturnCode INT \n" +
                "SELECT @ReturnCode = 0 \n" +
                "IF NOT EXISTS (SELECT name FROM msdb.dbo.syscategories WHERE name=N'[Uncategorized (Local)]' AND category_class=1) \n" +
                "BEGIN \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_category @class=N'JOB', @type=N'LOCAL', @name=N'[Uncategorized (Local)]' \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                " \n" +
                "END \n" +
                " \n" +
                "DECLARE @jobId BINARY(16) \n" +
                "EXEC @ReturnCode =  msdb.dbo.sp_add_job @job_name=N'DebugLog Archiving CalterixCM',  \n" +
                "@enabled=1,  \n" +
                "@notify_level_eventlog=0,  \n" +
                "@notify_level_email=0,  \n" +
                "@notify_level_netsend=0,  \n" +
                "@notify_level_page=0,  \n" +
                "@delete_level=0,  \n" +
                "@description=N'Archiving old DebugLog entries XML and deleting them from DebugLog table',  \n" +
                "@category_name=N'[Uncategorized (Local)]',  \n" +
                "@job_id = @jobId OUTPUT \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Archiving and deleting old DebugLog entries',  \n" +
                "@step_id=1,  \n" +
                "@cmdexec_success_code=0,  \n" +
                "@on_success_action=3,  \n" +
                "@on_success_step_id=0,  \n" +
                "@on_fail_action=2,  \n" +
                "@on_fail_step_id=0,  \n" +
                "@retry_attempts=0,  \n" +
                "@retry_interval=0,  \n" +
                "@os_run_priority=0, @subsystem=N'CmdExec',  \n" +
                "@command=N'call bcp \"exec [" + DbName + "].[dbo].[DebugLog_ArchiveCleanup]\" queryout \"%temp%\\DebugLogCalterixCM.xml\" -c -T',  \n" +
                "@flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobstep @job_id=@jobId, @step_name=N'Renaming output file from previous step',  \n" +
                "@step_id=2,  \n" +
                "@cmdexec_success_code=0,  \n" +
                "@on_success_action=1,  \n" +
                "@on_success_step_id=0,  \n" +
                "@on_fail_action=2,  \n" +
                "@on_fail_step_id=0,  \n" +
                "@retry_attempts=0,  \n" +
                "@retry_interval=0,  \n" +
                "@os_run_priority=0, @subsystem=N'CmdExec',  \n" +
                "@command=N'Cscript.exe  \"[INSTALLED PATH]\\RenameArchive.vbs\" DebugLogCalterixCM /B',  \n" +
                "@flags=0 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_update_job @job_id = @jobId, @start_step_id = 1 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobschedule @job_id=@jobId, @name=N'Clean Up active tickets',  \n" +
                "@enabled=1,  \n" +
                "@freq_type=4,  \n" +
                "@freq_interval=1,  \n" +
                "@freq_subday_type=1,  \n" +
                "@freq_subday_interval=0,  \n" +
                "@freq_relative_interval=0,  \n" +
                "@freq_recurrence_factor=0,  \n" +
                "@active_start_date=20080716,  \n" +
                "@active_end_date=99991231,  \n" +
                "@active_start_time=234000,  \n" +
                "@active_end_time=235959 \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "EXEC @ReturnCode = msdb.dbo.sp_add_jobserver @job_id = @jobId, @server_name = N'(local)' \n" +
                "IF (@@ERROR <> 0 OR @ReturnCode <> 0) GOTO QuitWithRollback \n" +
                "COMMIT TRANSACTION \n" +
                "GOTO EndSave \n" +
                "QuitWithRollback: \n" +
                "    IF (@@TRANCOUNT > 0) ROLLBACK TRANSACTION \n" +
                "EndSave: \n";
            JobSql = ReplaceInstalledPath(JobSql);
            JobSql = JobSql.Replace("@database_name=N'CalterixCM'", "@database_name=N'" + DbName + "'");
            JobSql = JobSql.Replace("@job_name=N'DebugLog Archiving CalterixCM'", "@job_name=N'" + DbName + " DebugLog Archiving'");
            JobSql = JobSql.Replace("CalterixCM.xml", DbName + ".xml");
            JobSql = JobSql.Replace("RenameArchive.vbs\" DebugLogCalterixCM /B'", "RenameArchive.vbs\" DebugLog" + DbName + " /B'");
            AddSql(JobSql);
        }

        // Returns true even when no connection was made or statements were only queued. Errors
        // only appear later, when ExecuteSQLs runs the queue.
        return true;
    }

    /// <summary>
    /// Starts from 0, so a missing or unparsable property leaves the version at 0. A "-1" from the
    /// property reader becomes -1 (no connection or read error).
    /// </summary>
    public void SetDbVersion()
    {
        Debug.WriteLine("  -- SetDbVersion");
        this.gDbVersion = 0;

        // Returns "" when the property is absent and "-1" when there is no connection or the query
        // fails.
        String Version = GetDBVersionExtendedProperty();
        Debug.WriteLine(String.Format("DBVersion found = {0}", Version));

        // An absent property leaves gDbVersion at 0, which GetDbNeedsUpdate treats as needing an
        // update.
        if (String.IsNullOrEmpty(Version))
        {
            Debug.WriteLine("Error on SetDbVersion: version is empty");
        }
        else
        {
            try
            {
                // Convert.ToInt32 throws on non-numeric text, which is caught below, and
                // gDbVersion stays 0.
                this.gDbVersion = Convert.ToInt32(Version);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error on SetDbVersion:" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Upgrade existing database
    /// </summary>
    public bool UpgradeDb()
    {
        //Is only run if not 0 and below current version
        if (this.gDbVersion < 0 || this.gDbVersion >= 11)
            return false;

        // Errors are cleared so that callers see only this upgrade's failures.
        this.SqlErrors.Clear();

        // Version 0 covers databases with no stored version. The script walks every domain with a
        // cursor and adds a 'config1' configuration and a default ticket system wherever the
        // domain has none. A missing row makes the SELECT return NULL, and that triggers the
        // insert.
        if (this.gDbVersion == 0)
        {
            //Create a Configuration and a Ticket System for each domain that doesn't have one
            string Sql = @"
SET NOCOUNT ON;

DECLARE @domainId int, 
    @domainName nvarchar(255);

PRINT '-------- All domains retrival --------';

DECLARE domainsCursor CURSOR FOR 
    SELECT ID, Domain_Name FROM Domains
    ORDER BY ID;

OPEN domainsCursor;
FETCH NEXT FROM domainsCursor
    INTO @domainId, @domainName;

WHILE @@FETCH_STATUS = 0
    BEGIN
    PRINT '----- Domain name: ' + @domainName;
    
--Configurations
    DECLARE @configId int;
SET @configId = -1;
SET @configId = (SELECT ID FROM Configurations WHERE Domain_ID = @domainId);

IF @configId = -1 OR @configId IS NULL
    BEGIN
    PRINT '------ Adding entry on Configurations table';

INSERT INTO [Configurations]
([Domain_ID]
,[Name]
,[Data]
,[Status])
    VALUES (@domainId, N'config1', N'config1', 1);
SET @configId = @@IDENTITY;
END;

--TicketSystem
    DECLARE @ticketSystemId int;
SET @ticketSystemId = -1;
SET @ticketSystemId = (SELECT ID FROM Ticket_System WHERE Domain_ID = @domainId);

IF @ticketSystemId = -1 OR @ticketSystemId IS NULL
    BEGIN
    PRINT '------ Adding entry on Ticket_System table';

INSERT INTO Ticket_System
    (Status, Domain_ID, Ticket_Lifetime, Reissue_Lifetime, Download_Client, Provider_Auth, Provider_Sec, Consumer_Auth, Consumer_Sec,
    Configuration_ID, Mail_Subject, Mail_Contents, Mail_Sender, SMTP_Server, Autostart_Url, Log_Level)
    VALUES (1, @domainId, 120, 120, N'nodwrch.exe', 1, 0, 1, 0, @configId, N'Dear customer',
    N'Dear [greetingname],
    A ticket has been issued [ticket]
Click here to launch the connection: [autostarturl]
Kind regards,',
    N'bounce@mailhost.example', N'localhost', N'http://public.address.here/connectionservice/S_Ticket_Stg_1.srf?ticket_uuid=', 0);

SET @ticketSystemId = @@IDENTITY;
END;

PRINT '----- End domain name: ' + @domainName;

--get the next domain
    FETCH NEXT FROM domainsCursor
    INTO @domainId, @domainName;
END;

CLOSE domainsCursor;
DEALLOCATE domainsCursor;
";

            // A failure here stops the upgrade before the passwords are touched or the version is
            // stamped.
            if (!ExecuteSQLString(Sql))
                return false;
        }

        // Every non-NULL password is replaced by its SHA-1 hex, and only then is the version
        // stamped 11.
        this.UpdateDBPasswords();
        // Writes the Version extended property. gDbVersion is updated only after the property has
        // been stored.
        if (!this.SetDBVersionExtendedProperty(Convert.ToString(11)))
            return false;

        gDbVersion = 11;

        return true;
    }

    // NOTE: must call UpdateDBPasswords() manually if wanted
    public bool UpgradeDbVersionToLatest()
    {
        // Stamps version 11 without running any upgrade script or password conversion.
        if (!this.SetDBVersionExtendedProperty(Convert.ToString(11)))
            return false;

        gDbVersion = 11;

        return true;
    }

    /// <summary>
    /// Replaces every stored password by the upper-case hex SHA-1 of its UTF-8 bytes. A NULL
    /// password stays NULL. Without a connection nothing is done.
    /// </summary>
    public void UpdateDBPasswords()
    {
        // A closed connection makes this a silent no-op.
        if (gDbConn.State != System.Data.ConnectionState.Open)
            return;

        // All ID and password pairs are collected first, because one OleDb connection cannot run
        // the UPDATE commands while the reader is still open on it.
        ArrayList Pairs = new ArrayList();

        using (OleDbCommand cmdDB = new OleDbCommand())
        {
            try
            {
                cmdDB.Connection = this.gDbConn;
                cmdDB.CommandText = "SELECT ID, Password FROM Accounts";

                OleDbDataReader DataReader = cmdDB.ExecuteReader();
                while (DataReader.Read())
                {
                    // NULL passwords are skipped, so they stay NULL.
                    if (DataReader[1] != DBNull.Value)
                        Pairs.Add(new PasswordIDPair(Convert.ToInt32(DataReader[0]), DataReader[1].ToString()));
                }
                // The reader must be closed before the same connection runs the UPDATE commands
                // below.
                DataReader.Close();

                // OleDb parameters are matched by position to the '?' markers, not by name, so the
                // order of AddWithValue below must stay Password, then ID.
                cmdDB.CommandText = "UPDATE Accounts SET Password = ? WHERE ID = ?";
                System.Security.Cryptography.SHA1 Sha1 = System.Security.Cryptography.SHA1.Create();
                foreach (PasswordIDPair Pair in Pairs)
                {
                    // Hashes the UTF-8 bytes. BitConverter gives "AB-CD-..." and the dashes are
                    // removed, which leaves 40 upper-case hex characters per password.
                    byte[] Hash = Sha1.ComputeHash(Encoding.UTF8.GetBytes(Pair.Pass));

                    // Parameters are cleared for each row, so every UPDATE binds only its own
                    // pair.
                    cmdDB.Parameters.Clear();
                    cmdDB.Parameters.AddWithValue("Password", BitConverter.ToString(Hash).Replace("-", ""));
                    cmdDB.Parameters.AddWithValue("ID", Pair.ID);
                    cmdDB.ExecuteNonQuery();
                }
            }
            catch (OleDbException ex)
            {
                Debug.WriteLine("Error on UpdateDBPasswords:" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Joins the queue into text, with ";" and a blank line after each statement. For example,
    /// ["A\n", "B"] becomes "A;\n\nB;\n\n" after one trailing newline is dropped from the first
    /// statement.
    /// </summary>
    public String GetSQLString()
    {
        String Sql;
        String Result = "";
        for (int r = 0; r < SqlArray.Count; r++)
        {
            Sql = SqlArray[r].ToString();
            if (Sql.EndsWith("\n"))
                Sql = Sql.Substring(0, Sql.Length - 1);
            Result = Result + Sql + ";\n\n";
        }
        return Result;
    }

    /// <summary>
    /// Rebuilds the queue from text by splitting at each ';'. Text after the last ';' is dropped,
    /// and text with no ';' at all leaves the queue empty. For example, "A;\nB;" gives "A" and "B".
    /// </summary>
    public void PutSQLString(String NewSql)
    {
        SqlArray.Clear();

        String Sql;
        int i = 0;
        // p is always the next ';' at or after i. The loop ends through the break once no further
        // ';' is found.
        int p = NewSql.IndexOf(";", 0);
        if (p != -1)
        {
            while (p < NewSql.Length)
            {
                // The piece between i and p contains no ';', and the trims below remove one
                // trailing and one leading newline.
                Sql = NewSql.Substring(i, p - i);

                if (Sql.EndsWith(";"))
                    Sql = Sql.Substring(0, Sql.Length - 1);

                if (Sql.EndsWith("\n"))
                    Sql = Sql.Substring(0, Sql.Length - 1);

                // Only one leading newline is removed, so a piece from GetSQLString output such as
                // "\n\nB" comes back as "\nB".
                if (Sql.StartsWith("\n"))
                    Sql = Sql.Substring(1, Sql.Length - 1);

                SqlArray.Add(Sql);
                i = p + 1;
                p = NewSql.IndexOf(";", i);
                if (p == -1)
                    break;

            }
        }
    }

    /// <summary>
    /// Each error entry ends with ";" and a newline. A failed statement produces four entries,
    /// separator first.
    /// </summary>
    public string GetDBErrorString()
    {
        String Result = "";
        for (int r = 0; r < SqlErrors.Count; r++)
            Result = Result + SqlErrors[r].ToString() + ";\n";
        return Result;
    }

    /// <summary>
    /// Runs a single statement on gDbConn with a 600-second timeout, inside gDbTrans when that is
    /// bound to a connection. Failures are recorded in SqlErrors and return false; exceptions are
    /// not thrown to the caller.
    /// </summary>
    public bool ExecuteSQLString(String NewSql)
    {
        using (OleDbCommand cmdDB = new OleDbCommand())
        {
            Debug.WriteLine("ExecuteSQLString: " + NewSql);
            try
            {
                cmdDB.Connection = this.gDbConn;
                cmdDB.CommandText = NewSql;
                cmdDB.CommandTimeout = 600;

                if (gDbTrans != null && gDbTrans.Connection != null)
                    cmdDB.Transaction = gDbTrans;

                cmdDB.ExecuteNonQuery();
            }
            catch (OleDbException ex)
            {
                // The "############" entry marks where one failure starts in GetDBErrorString
                // output.
                this.SqlErrors.Add("############");
                this.SqlErrors.Add(NewSql);
                this.SqlErrors.Add(ex.Source);
                this.SqlErrors.Add("ExecuteNonQuery error:(" + ex.ErrorCode.ToString() + ") " + ex.Message);
                Debug.WriteLine("Error:" + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                this.SqlErrors.Add("############");
                this.SqlErrors.Add(NewSql);
                this.SqlErrors.Add("ExecuteNonQuery error:" + ex.Message);
                this.SqlErrors.Add(ex.ToString());
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// execute a bunch of SQLs
    /// </summary>
    /// <returns>true if successful, check Error for DBErrorString</returns>
    public bool ExecuteSQLs()
    {
        // Every statement runs even after an earlier one failed. The result is true only if none
        // of them added an error.
        this.SqlErrors.Clear();
        for (int i = 0; i < SqlArray.Count; i++)
            this.ExecuteSQLString(SqlArray[i].ToString());
        return SqlErrors.Count <= 0;
    }

    /// <summary>
    /// Writes to the debug output only.
    /// </summary>
    public static void MyDebug(String Msg)
    {
        Debug.WriteLine(Msg);
    }

    /// <summary>
    /// Get internet user account
    /// </summary>
    /// <returns>FullName: Computer\User; Else return Name only</returns>
    public static string Get_IUSR(bool FullName)
    {
        string sCommand;
        string res;
        DirectoryEntry oChild;
        string entPath;
        DirectoryEntry machine;
        System.Collections.IEnumerator en;

        // Default result is IUSR_<computer name>, optionally prefixed by the computer name and a
        // backslash. It is kept when both lookups below fail.
        if (!FullName)
            res = "IUSR_" + Environment.GetEnvironmentVariable("COMPUTERNAME");
        else
            res = Environment.GetEnvironmentVariable("COMPUTERNAME") + @"\IUSR_" + Environment.GetEnvironmentVariable("COMPUTERNAME");

        // First lookup: enumerates local accounts through the WinNT directory provider and takes
        // the first one whose name starts with "IUSR_".
        entPath = "WinNT://" + System.Environment.MachineName + ",computer";

        try
        {
            machine = new DirectoryEntry(entPath);
            WebConnectDatabase.MyDebug(machine.Name);

            en = machine.Children.GetEnumerator();
            while (en.MoveNext())
            {
                oChild = (DirectoryEntry)en.Current;
                // Case-sensitive prefix match. The break keeps only the first match.
                if (oChild.Name.StartsWith("IUSR_"))
                {
                    WebConnectDatabase.MyDebug("Enum -3: " + oChild.Name);
                    WebConnectDatabase.MyDebug("Enum -4: " + oChild.Path);
                    WebConnectDatabase.MyDebug("Enum -5: " + oChild.NativeGuid);
                    WebConnectDatabase.MyDebug("Enum -6: " + oChild.Username);
                    if (!FullName)
                        res = oChild.Name;
                    else
                        res = Environment.GetEnvironmentVariable("COMPUTERNAME") + @"\" + oChild.Name;

                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("ERROR :" + ex.Message);
        }

        // Get Internet Authentification account from Internet Information Services
        try
        {
            // Second lookup: IIS's configured anonymous user name. When this succeeds it overrides
            // the account found above.
            sCommand = "IIS://localhost/W3SVC";
            DirectoryEntry obDir = new DirectoryEntry(sCommand);
            string res2 = obDir.Properties["AnonymousUserName"].Value.ToString();

            // The built-in "IUSR" account is qualified as NT AUTHORITY\IUSR. Any other name is
            // qualified with the local computer name.
            if (!FullName)
                res = res2;
            else
                if (0 == res2.CompareTo("IUSR"))
                    res = @"NT AUTHORITY\" + res2;
                else
                    res = Environment.GetEnvironmentVariable("COMPUTERNAME") + @"\" + res2;

        }
        catch (Exception ex)
        {
            Debug.WriteLine("ERROR :" + ex.Message);
        }

        // Whichever lookup succeeded last decides the result.
        return res;
    }

    /// <summary>
    /// Add Internet User Rights To Config Folder
    /// </summary>
    /// <returns>false=Failed</returns>
    public static bool AddIUSRRightsToFolder(string User)
    {
        // Grants the given account ReadAndExecute on DB.UDL and then on WebConnect.lic in the
        // config folder. Both files must exist. If the second grant fails, the first one stays in
        // place, and false is returned.
        try
        {
            string Dom_name = "";
            if (User.Contains(@"\"))
                Dom_name = User.Substring(0, User.IndexOf('\\'));

            string Use_name = User;

            if (User.Contains(@"\"))
                Use_name = User.Substring(User.IndexOf('\\') + 1);

            NTAccount account = new NTAccount(Dom_name, Use_name);

            string filename = Path.Combine(WebConnectDatabase.GetConfigFolder(), "DB.UDL");
            // Reads the current ACL, adds an allow rule and writes the ACL back, so existing rules
            // are kept.
            FileSecurity fileSecurity = File.GetAccessControl(filename);

            fileSecurity.AddAccessRule(new FileSystemAccessRule(account,
                FileSystemRights.ReadAndExecute, AccessControlType.Allow));

            File.SetAccessControl(filename, fileSecurity);

            filename = Path.Combine(WebConnectDatabase.GetConfigFolder(), "WebConnect.lic");
            fileSecurity = File.GetAccessControl(filename);

            fileSecurity.AddAccessRule(new FileSystemAccessRule(account,
                FileSystemRights.ReadAndExecute, AccessControlType.Allow));

            File.SetAccessControl(filename, fileSecurity);

        }
        catch (Exception ex)
        {
            Debug.WriteLine("ERROR :" + ex.Message);
            return false;
        }

        return true;
    }

    // Load language text
    public void InitLanguage()
    {
        // Relative path, so the file is looked for in the current working directory. A missing
        // file leaves the list unchanged.
        if (System.IO.File.Exists("WebConnectDBSetup.txt"))
        {
            CWebLang item;
            int p;

            string[] lines = System.IO.File.ReadAllLines("WebConnectDBSetup.txt");

            foreach (String Line in lines)
            {
                // Lines starting with ';' are comments.
                if (!Line.StartsWith(";"))
                {
                    p = Line.IndexOf("=");
                    // p > 0 requires a non-empty key. For example, "Form1_Title=Setup" gives key
                    // "Form1_Title" and value "Setup". Only the first '=' splits, so later '='
                    // characters stay in the value. Calling this twice appends every entry again.
                    if (p > 0)
                    {
                        item = new CWebLang();
                        item.Key = Line.Substring(0, p);
                        item.Value = Line.Substring(p + 1);

                        this.myLanguage.Add(item);
                    }
                }
            }
        }
    }

    public bool ReadLanguage(String Frm, String Key, out String Value)
    {
        int i;
        CWebLang item;
        String ID;

        // Lookup key is form name, underscore, key. For example, ("Form1", "Title") searches for
        // "Form1_Title", with case-sensitive exact matching.
        ID = Frm + "_" + Key;

        i = 0;
        // A linear scan that returns the first match. When nothing matches, Value is "" and the
        // result is false.
        while (i < myLanguage.Count)
        {
            item = (CWebLang)myLanguage[i];
            if (item.Key.Equals(ID))
            {
                Value = item.Value;
                return true;
            }

            i = i + 1;
        }

        Value = "";
        return false;
    }

    /// <summary>
    /// Switches ConnectString to another catalog and creates the database when connecting to it
    /// fails. An open connection to the same catalog returns true at once. Otherwise the new string
    /// is tried first. If that fails, the server is reached through the old catalog, or through
    /// master when nothing was open, CREATE DATABASE is issued, and the new string is tried once
    /// more.
    /// </summary>
    public bool SetInitialCatalog(String NewInitialCatalog)
    {
        Debug.WriteLine(">>SetInitialCatalog");

        // Both the queue and the errors are emptied, so anything queued before this call is
        // discarded.
        this.SqlErrors.Clear();
        SqlArray.Clear();

        String OldInitialCatalog, NewConnStr;
        String Sql;

        bool bOpened = false;
        bool bCreateDB = true;
        String SaveOldConnectString;

        // Saved so that the server can be reached again through the previous catalog or through
        // master if the new one cannot be opened.
        SaveOldConnectString = ConnectString;

        OldInitialCatalog = ConnStrGetInitialCatalog(ConnectString);
        // Names are compared case-insensitively, so "Db" and "db" count as the same catalog.
        if (gDbConn.State == System.Data.ConnectionState.Open)
        {
            if (String.Compare(OldInitialCatalog.ToLower(), NewInitialCatalog.ToLower()) == 0)
            {
                Debug.WriteLine("<<SetInitialCatalog - No change is needed");
                return true;
            }
            else
            {
                // Remembers that a working connection existed, which decides below whether
                // creation goes through the old catalog or through master.
                bOpened = true;
                gDbConn.Close();
            }
        }

        //Make a new Connection string
        if (ConnectString.Contains("Initial Catalog"))
            NewConnStr = ConnectString.Replace(OldInitialCatalog, NewInitialCatalog);
        else
            NewConnStr = ConnectString + ";Initial Catalog=" + NewInitialCatalog;

        // The new string is built by text replacement of the old catalog name, or by appending
        // Initial Catalog when the key is missing.
        Debug.WriteLine(" -Try-1:" + ConnectString);

        ConnectString = NewConnStr;

        Debug.WriteLine("Old  database:" + OldInitialCatalog);
        Debug.WriteLine("New  database:" + NewInitialCatalog);
        // Always empty, so the comparison below matches it only against an empty catalog name.
        String LastDBName = "";
        Debug.WriteLine("Last database:" + LastDBName);


        //Only write if different connection string
        if (String.Compare(OldInitialCatalog.ToLower(), NewInitialCatalog.ToLower()) != 0)
        {
            // The UDL file is rewritten only when the catalog changes. It happens before the
            // connect attempt, so the file holds the new catalog even if that catalog does not
            // exist yet.
            WriteConnectString(ConnectString);
        }
        else if (CheckTableExists("Accounts") || String.Compare(LastDBName.ToLower(), NewInitialCatalog.ToLower()) == 0)
        {
            // Reached only when the catalog is unchanged and the connection was not open.
            // CheckTableExists then reports false for lack of a connection, so creation is skipped
            // here only when LastDBName and the catalog name are both empty.
            Debug.WriteLine("Create Database not necessary");
            bCreateDB = false;
        }

        //Try to connect
        if (TryToConnectDB(gDbConn, true))
            return true;


        //Try to connect
        // - Try with the old connection
        // - Try with master database
        // Create the database
        // -only if a connection has been made
        // -only if a database is not existing
        if (bOpened == true)
        {
            //Restore Old connection
            ConnectString = SaveOldConnectString;

            // The previously open catalog is used to reach the server, because the new catalog
            // could not be opened.
            Debug.WriteLine(" -Try-2:" + SaveOldConnectString);

            // CREATE DATABASE runs only if the old catalog connects and creation was not ruled
            // out. A failure is only logged on this path, and the final connect attempt decides
            // the result.
            if (TryToConnectDB(gDbConn, true) && bCreateDB)
            {
                // Quoted identifier with embedded double quotes doubled. For example, a"b becomes
                // "a""b".
                Sql = "Create Database \"" + NewInitialCatalog.Replace("\"", "\"\"") + "\"";
                if (!ExecuteSQLString(Sql))
                {
                    Debug.WriteLine("Create Database -May have failed!");
                }
                else
                {
                    // Marks a fresh catalog, which callers can read through GetIsNewCatalog.
                    gNewCatalog = true;
                }
            }
        }
        else
        {
            // Without a previous connection, master is used as the catalog to run CREATE DATABASE
            // from.
            ConnectString = SaveOldConnectString;

            Debug.WriteLine(" -Try-3:" + SaveOldConnectString);

            // Replaces the old catalog text with "master", or appends it when the key is missing.
            if (ConnectString.Contains("Initial Catalog"))
                this.ConnectString = ConnectString.Replace(OldInitialCatalog, "master");
            else
                ConnectString = ConnectString + ";Initial Catalog=master";

            Debug.WriteLine(" -Try-4:" + ConnectString);

            // On this path a failed CREATE DATABASE ends the method with false. A failed
            // connection to master skips creation and goes on to the final attempt.
            if (TryToConnectDB(gDbConn, true) && bCreateDB)
            {
                Sql = "Create Database \"" + NewInitialCatalog.Replace("\"", "\"\"") + "\"";
                if (!ExecuteSQLString(Sql))
                {
                    return false;
                }
                gNewCatalog = true;
            }
        }
        //Close Connection
        if (gDbConn.State == System.Data.ConnectionState.Open)
            gDbConn.Close();

        //Go back to new connection string
        ConnectString = NewConnStr;

        // Whatever happened above, the new connection string is restored and one more connection
        // attempt gives the result.
        Debug.WriteLine(" -Try-5:" + NewConnStr);

        //Try to connect
        return TryToConnectDB(gDbConn, true);

    }

  
    //Create login and user in database
    public bool AddLoginAndUserToDatabase(string NewInitialCatalog, string User, string Password, bool UseIntegratedSecurity)
    {
        // Builds the statements but only queues them in SqlArray; ExecuteSQLs runs them later.
        // User is escaped once for bracketed names and once for N'...' literals, so a name such as
        // a]b or O'Brien stays valid in both.
        string UserId = SqlName(User);
        string UserLiteral = SqlLiteral(User);

        // An existing login is dropped first, so the CREATE LOGIN that follows always starts
        // fresh.
        string sqlDropLogin = "IF EXISTS (SELECT * FROM sys.server_principals WHERE name = N'" + UserLiteral + "') DROP LOGIN [" + UserId + "]";
        Debug.WriteLine(sqlDropLogin);
        SqlArray.Add(sqlDropLogin);

        // The login's default database comes from the catalog in the current connection string.
        String CurrentCatalog = ConnStrGetInitialCatalog(ConnectString);

        //Create login
        string sqlCreateLogin = "CREATE LOGIN [" + UserId + "]";
        // With integrated security the login maps a Windows account and has no password. Otherwise
        // a SQL login gets the escaped password with CHECK_POLICY=OFF.
        string sqlWindowsLogin = (UseIntegratedSecurity == true) ? " FROM WINDOWS" : "";

        sqlCreateLogin = sqlCreateLogin + sqlWindowsLogin + " WITH ";

        string sqlPasswordPart = (UseIntegratedSecurity == true) ? "" : "PASSWORD = N'" + SqlLiteral(Password) + "', CHECK_POLICY=OFF, ";

        sqlCreateLogin = sqlCreateLogin + sqlPasswordPart +
            "DEFAULT_DATABASE=[" + SqlName(CurrentCatalog) + "], DEFAULT_LANGUAGE=[us_english]";
        Debug.WriteLine(sqlCreateLogin);
        SqlArray.Add(sqlCreateLogin);


        // The schema named after the user, owned by that principal, is dropped before the user
        // itself, because SQL Server refuses to drop a user who owns a schema.
        string sqlDropUserSchema = "IF EXISTS (SELECT * FROM sys.schemas WHERE name = N'" + UserLiteral +
            "' AND sys.schemas.principal_id IN (SELECT principal_id FROM sys.database_principals WHERE name = N'" + UserLiteral + "')) DROP SCHEMA [" + UserId + "]";

        Debug.WriteLine(sqlDropUserSchema);
        SqlArray.Add(sqlDropUserSchema);


        // Any existing database user is removed before the user is re-created for the new login.
        string sqlDropUser = "IF EXISTS (SELECT * FROM sys.database_principals WHERE name = N'" + UserLiteral + "') DROP USER [" + UserId + "]";
        Debug.WriteLine(sqlDropUser);
        SqlArray.Add(sqlDropUser);

        // A default schema of dbo is set only for SQL logins.
        string sqlDefSchemaPart = (UseIntegratedSecurity == true) ? "" : " WITH DEFAULT_SCHEMA=[dbo]";

        //create user with default database to use
        string strCreateUser = "CREATE USER [" + UserId + "] FOR LOGIN [" + UserId + "]" + sqlDefSchemaPart;
        Debug.WriteLine(strCreateUser);
        SqlArray.Add(strCreateUser);

        // Adds the user to db_datareader, db_datawriter and db_owner, then grants the listed
        // permissions on the current database.
        string sqlAddReaderRole = "exec sp_addrolemember N'db_datareader', [" + UserId + "]";
        Debug.WriteLine(sqlAddReaderRole);
        SqlArray.Add(sqlAddReaderRole);

        string sqlAddWriterRole = "exec sp_addrolemember N'db_datawriter', [" + UserId + "]";
        Debug.WriteLine(sqlAddWriterRole);
        SqlArray.Add(sqlAddWriterRole);

        string sqlAddOwnerRole = "exec sp_addrolemember N'db_owner', [" + UserId + "]";
        Debug.WriteLine(sqlAddOwnerRole);
        SqlArray.Add(sqlAddOwnerRole);

        string sqlGrantSIUDE = "GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE, CONNECT TO [" + UserId + "]\n";
        Debug.WriteLine(sqlGrantSIUDE);
        SqlArray.Add(sqlGrantSIUDE);

        return true;
    }

    #region "Connection string parse functions"

    /// <summary>
    /// Only stores the values. WriteConnectionStringWithParams applies them to the current Data
    /// Source and catalog.
    /// </summary>
    public void SetConnectionStringParams(bool useIntegratedSecurity, String userName, String password)
    {
        UseIntegratedSecurity = useIntegratedSecurity;
        UserName = userName;
        Password = password;
    }


    public bool WriteConnectionStringWithParams()
    {
        bool res;
        String new_conn_str;

        // Keeps Data Source and Initial Catalog from the current string and rebuilds everything
        // else, so any other keys in the old string are dropped.
        if (this.UseIntegratedSecurity)
        {
            String DataSource = WebConnectDatabase.ConnStrGetDataSource(ConnectString);
            String Catalog = WebConnectDatabase.ConnStrGetInitialCatalog(ConnectString);

            new_conn_str = "Provider=SQLOLEDB;Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=" + Catalog +
                ";Data Source=" + DataSource;

            // ConnectString is updated only after the UDL file has been written.
            res = WebConnectDatabase.WriteConnectString(new_conn_str);
            if (res)
                ConnectString = new_conn_str;

            return res;
        }

        // if not UseIntegratedSecurity
        string DataSourceName = WebConnectDatabase.ConnStrGetDataSource(ConnectString);
        string CatalogName = WebConnectDatabase.ConnStrGetInitialCatalog(ConnectString);
        // The SQL-login form stores user and password in the string with Persist Security
        // Info=True. The values are inserted as given, without quoting.
        new_conn_str = "Provider=SQLOLEDB;Password=" + Password + ";Persist Security Info=True;User ID=" + UserName + ";Initial Catalog=" + CatalogName +
            ";Data Source=" + DataSourceName;

        res = WebConnectDatabase.WriteConnectString(new_conn_str);
        if (res)
            ConnectString = new_conn_str;

        return res;
    }



    public bool SetDBVersionExtendedProperty(String Version)
    {
        String Sql;

        // Any existing database-level Version property is dropped first, because
        // sp_addextendedproperty fails on a name that already exists.
        bool r = ExecuteSQLString("IF  EXISTS (SELECT * FROM fn_listextendedproperty(N'Version', default, default, default, default, default, default)) \n" +
            " exec sp_dropextendedproperty N'Version'");

        // The value is stored as a quoted literal with single quotes doubled.
        Sql = "exec sp_addextendedproperty N'Version', '" + SqlLiteral(Version) + "'";

        // True only when both the drop and the add succeeded. The add runs even after a failed
        // drop.
        return ExecuteSQLString(Sql) & r;
    }

    public String GetDBVersionExtendedProperty()
    {
        OleDbDataReader DataReader = null;

        using (OleDbCommand cmdDB = new OleDbCommand())
        {
            // "-1" without a connection, which SetDbVersion turns into version -1.
            if (gDbConn.State != System.Data.ConnectionState.Open)
            {
                Debug.WriteLine("GetDBVersionExtendedProperty - (No Connection)");
                return "-1";
            }

            cmdDB.Connection = this.gDbConn;

            // fn_listextendedproperty returns objtype, objname, name and value, so column index 3
            // read below is the value.
            cmdDB.CommandText = "SELECT * FROM fn_listextendedproperty(N'Version', default, default, default, default, default, default)";

            if (gDbTrans != null && gDbTrans.Connection != null)
                cmdDB.Transaction = gDbTrans;

            try
            {
                DataReader = cmdDB.ExecuteReader();
                if (DataReader.Read())
                {
                    // The value is converted with ToString, so a number comes back as its text
                    // form.
                    string Version = DataReader[3].ToString();

                    DataReader.Close();

                    return Version;
                }
            }
            catch (OleDbException ex)
            {
                Debug.WriteLine("Error on GetDBVersionExtendedProperty:" + ex.Message);
                if (DataReader != null)
                    DataReader.Close();
                // Query errors give "-1", the same as having no connection.
                return "-1";
            }


            // exit if no record found
            DataReader.Close();

            // No row means no Version property, which SetDbVersion treats as version 0.
            return "";
        }
    }

    /// <summary>
    /// Always closes gDbConn first and reopens it with ConnectString, so any earlier connection,
    /// including one to another catalog, ends here. An empty string returns false without trying.
    /// </summary>
    bool TryToConnectDB(OleDbConnection pDbConn, bool Silent)
    {
        if (pDbConn.State == System.Data.ConnectionState.Open)
            pDbConn.Close();

        if (ConnectString.Length == 0)
            return false;

        try
        {
            if (pDbConn.State == System.Data.ConnectionState.Closed)
            {
                pDbConn.ConnectionString = ConnectString;
                pDbConn.Open();
            }
        }
        catch (OleDbException ex)
        {
            // Silent suppresses the message box. Every caller shown passes true.
            if (Silent == false)
                MessageBox.Show(ex.Message, "Error on open database #1");

            MyDebug("Error on open database: " + ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            if (Silent == false)
                MessageBox.Show(ex.Message, "Error on open database #2");

            MyDebug("Error on open database #2: " + ex.Message);
            return false;
        }

        //Return false if can't connect or Open error
        if (pDbConn.State != System.Data.ConnectionState.Open)
            return false;

        //Return True on successfully connection
        Debug.WriteLine("Connect Success");
        return true;
    }



    /// <summary>
    /// Finds the column whose name equals RowName, case-sensitively, and returns that row's value
    /// as text. A column that does not exist gives "Unknown", which never matches a real name in
    /// the callers.
    /// </summary>
    String GetTableField(DataRow DR, DataColumnCollection dcc, string RowName)
    {
        int i;
        string sResult;
        i = 0;
        while (i < dcc.Count)
        {
            if (String.Compare(dcc[i].ToString(), RowName) == 0)
            {
                sResult = DR[i].ToString();
                if (sResult == null)
                    return "";

                return sResult;
            }

            i = i + 1;
        }
        return "Unknown";
    }




    /// <summary>
    /// Without a connection this returns false, which ReadDatabaseConfig reads as a missing table
    /// and answers with a queued CREATE TABLE.
    /// </summary>
    bool CheckTableExists(string TableName)
    {
        if (gDbConn.State != System.Data.ConnectionState.Open)
        {
            Debug.WriteLine("CheckTableExists - (No Connection):" + TableName);
            return false;
        }

        Debug.WriteLine("CheckTableExists:" + TableName);

        DataTable OleDbSchemaTable = null;

        String TableNameCheck = null;
        try
        {
            // Restrictions are catalog, schema, table name and table type. Only base tables of
            // type "TABLE" are listed, and every schema is searched.
            OleDbSchemaTable = gDbConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
            int r;
            r = 0;
            while (r < OleDbSchemaTable.Rows.Count)
            {
                TableNameCheck = GetTableField(OleDbSchemaTable.Rows[r], OleDbSchemaTable.Columns, "TABLE_NAME");
                // Case-sensitive comparison, so "accounts" does not match a table stored as
                // "Accounts".
                if (TableNameCheck.CompareTo(TableName) == 0)
                {
                    WebConnectDatabase.MyDebug("Table Found: " + TableName);
                    return true;
                }
                r = r + 1;
            }
        }
        catch (OleDbException ex)
        {
            Debug.WriteLine("Error on Open: " + ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error on Open: " + ex.Message);
            return false;
        }

        Debug.WriteLine("Table missing: " + TableName);
        return false;
    }

    /// <summary>
    /// Lists the columns of TableName through the OLE DB schema and compares names
    /// case-sensitively. FieldLength is not consulted.
    /// </summary>
    bool CheckFieldExists(string TableName, string FieldName, int FieldLength)
    {
        if (gDbConn.State != System.Data.ConnectionState.Open)
        {
            Debug.WriteLine("CheckFieldExists - (No Connection):" + TableName + ", Field:" + FieldName);
            return false;
        }

        Debug.WriteLine("CheckFieldExists:" + TableName + ", Field:" + FieldName);

        DataTable oleDbSchemaTable;

        // Restrictions are catalog, schema, table and column, so only TableName's columns come
        // back.
        oleDbSchemaTable = gDbConn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] { null, null, TableName, null });

        int RowCount = oleDbSchemaTable.Rows.Count;
        Debug.WriteLine("Count:" + RowCount.ToString());

        int i;
        i = 0;
        while (i < oleDbSchemaTable.Rows.Count)
        {
            if (GetTableField(oleDbSchemaTable.Rows[i], oleDbSchemaTable.Columns, "COLUMN_NAME").CompareTo(FieldName) == 0)
            {
                Debug.WriteLine("Field Found: " + TableName + "." + FieldName);
                return true;
            }

            i = i + 1;
        }

        Debug.WriteLine("Field missing: " + TableName + "." + FieldName);
        return false;
    }

    /// <summary>
    /// Lists every procedure in the catalog and compares names case-sensitively after removing any
    /// group suffix. For example, "CheckCSs;1" matches "CheckCSs".
    /// </summary>
    bool CheckStoredProcedureExists(string ProcName)
    {

        String TmpProcName;

        if (gDbConn.State != System.Data.ConnectionState.Open)
        {
            Debug.WriteLine("CheckStoredProcedureExists - (No Connection) Proc:" + ProcName);
            return false;
        }

        Debug.WriteLine("CheckStoredProcedureExists Proc:" + ProcName);

        DataTable oleDbSchemaTable;

        oleDbSchemaTable = gDbConn.GetOleDbSchemaTable(OleDbSchemaGuid.Procedures, new object[] { null, null, null, null });

        int RowCount = oleDbSchemaTable.Rows.Count;
        Debug.WriteLine("Count:" + RowCount.ToString());

        int i;
        i = 0;
        while (i < oleDbSchemaTable.Rows.Count)
        {
            // strip the procedure number suffix, such as ";1"
            TmpProcName = GetTableField(oleDbSchemaTable.Rows[i], oleDbSchemaTable.Columns, "PROCEDURE_NAME");
            if (TmpProcName.Contains(";"))
                TmpProcName = TmpProcName.Substring(0, TmpProcName.IndexOf(';'));

            Debug.WriteLine("  -- " + TmpProcName);

            if (TmpProcName.CompareTo(ProcName) == 0)
            {
                Debug.WriteLine("Stored Procedure Found: " + ProcName);
                return true;
            }

            i = i + 1;
        }

        Debug.WriteLine("Stored Procedure missing: " + ProcName);
        return false;
    }

    bool CheckIndexExists(string TableName, string IndexName, int FieldLength)
    {

        if (gDbConn.State != System.Data.ConnectionState.Open)
        {
            Debug.WriteLine("CheckIndexExists - (No Connection):" + TableName + ", Index:" + IndexName);
            return false;
        }

        Debug.WriteLine("CheckIndexExists:" + TableName + ", Index:" + IndexName);

        DataTable oleDbSchemaTable;

        // TABLE_CATALOG, TABLE_SCHEMA, INDEX_NAME, TYPE, TABLE_NAME
        oleDbSchemaTable = gDbConn.GetOleDbSchemaTable(OleDbSchemaGuid.Indexes, new object[] { null, null, null, null, TableName });

        // Only indexes on TableName are returned, so equal index names on other tables do not
        // match.
        int RowCount = oleDbSchemaTable.Rows.Count;
        Debug.WriteLine("Count:" + RowCount.ToString());

        int i;
        i = 0;
        while (i < oleDbSchemaTable.Rows.Count)
        {
            // Case-sensitive match on INDEX_NAME. FieldLength is not consulted.
            if (GetTableField(oleDbSchemaTable.Rows[i], oleDbSchemaTable.Columns, "INDEX_NAME").CompareTo(IndexName) == 0)
            {
                Debug.WriteLine("IndexField Found: " + TableName + "." + IndexName);
                return true;
            }

            i = i + 1;
        }

        Debug.WriteLine("Index missing: " + TableName + "." + IndexName);
        return false;
    }

    // Called from ReadDatabaseConfig
    bool CheckRowExists(String Sql)
    {
        // True when the query returns at least one row. No connection or a query error returns
        // false, and ReadDatabaseConfig then queues the insert.
        OleDbDataReader DataReader = null;

        bool bFound = false;

        using (OleDbCommand cmdDB = new OleDbCommand())
        {
            if (gDbConn.State != System.Data.ConnectionState.Open)
            {
                Debug.WriteLine("CheckRowExists - (No Connection):" + Sql);
                return false;
            }

            Debug.WriteLine("CheckRowExists:" + Sql);
            try
            {
                cmdDB.CommandText = Sql;
                cmdDB.Connection = this.gDbConn;

                // Only the first row is read. The query's columns do not matter, only whether a
                // row exists.
                DataReader = cmdDB.ExecuteReader();
                if (DataReader.Read())
                {
                    WebConnectDatabase.MyDebug("Row found");
                    bFound = true;
                }
            }
            catch (OleDbException ex)
            {
                Debug.WriteLine("Error on Open:" + ex.Message);
                return false;
            }

        }
        // exit if not found
        DataReader.Close();

        return bFound;
    }

    /// <summary>
    /// Queues a statement for ExecuteSQLs and echoes it to the debug output.
    /// </summary>
    void AddSql(String SqlStmt)
    {
        Debug.WriteLine(SqlStmt);
        this.SqlArray.Add(SqlStmt);
    }

    // Value of a "Name=value;" part of a connection string
    static String ConnStrGetValue(String ConnString, String Name)
    {
        // Returns the text after the first '=' that follows the first occurrence of Name, up to
        // the next ';'. For example, Name "Data Source" in "Provider=X;Data
        // Source=HOST\SQLEXPRESS;Initial Catalog=db" gives "HOST\SQLEXPRESS".
        String Result = "";
        // The key is matched as a case-sensitive substring, and a missing key gives "".
        if (ConnString.Contains(Name))
        {
            int p = ConnString.IndexOf(Name);
            // The search starts inside the name, so the '=' found is the one after the key.
            p = ConnString.IndexOf("=", p + 1);
            Result = ConnString.Substring(p + 1);
            // The last pair in the string has no ';' after it and keeps everything up to the end.
            if (Result.Contains(";"))
                Result = Result.Substring(0, Result.IndexOf(";"));
        }
        return Result;
    }

    // Text for use inside a quoted SQL string
    static String SqlLiteral(String Value)
    {
        // null gives "", so callers can concatenate without checks.
        if (Value == null)
            return "";

        // Doubles single quotes so the value stays inside its SQL string. For example, O'Brien
        // becomes O''Brien.
        return Value.Replace("'", "''");
    }

    // Text for use inside a bracketed SQL name
    static String SqlName(String Value)
    {
        if (Value == null)
            return "";

        // Doubles ']' so the value stays inside a bracketed name. For example, a]b becomes a]]b.
        return Value.Replace("]", "]]");
    }

    // Put the folder of the running program into a job definition
    static String ReplaceInstalledPath(String Sql)
    {
        try
        {
            // Takes the folder of the first running process with this program's name, and puts it
            // into the rename-script commands of the job definitions.
            String InstalledPath = Path.GetDirectoryName(Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)[0].MainModule.FileName);
            Sql = Sql.Replace("[INSTALLED PATH]", InstalledPath);
        }
        catch (Exception)
        {
            // On failure the text is returned unchanged, with the placeholder still inside, and
            // the user is asked to fill it in.
            MessageBox.Show("Please update '[INSTALLED PATH]'");
        }
        return Sql;
    }

    #endregion

}
}
