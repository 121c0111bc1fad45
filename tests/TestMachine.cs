using System;
using System.IO;
using Microsoft.Win32;
using WebConnectDbSetup;

namespace WebConnectDbSetup.Tests
{
    /// <summary>
    /// This machine as each test finds it: its own SQL Server state folder and metabase file, no
    /// DB.UDL, and no SQL Server instance listed in the registry unless the test lists one. Meant
    /// for the stand-ins: it removes the registry key of the SQL Server instances.
    /// </summary>
    public abstract class TestMachine : IDisposable
    {
        const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        protected static readonly string Udl = Path.Combine(WebConnectDatabase.GetConfigFolder(), "DB.UDL");
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        protected readonly string Metabase;
        protected readonly string Computer;

        protected TestMachine()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                throw new PlatformNotSupportedException("These tests run on the stand-ins in stubs/, which are built in only off Windows; here they would delete the real SQL Server instance list and DB.UDL.");
            Metabase = Path.Combine(Folder, "MetaBase.xml");
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", Path.Combine(Folder, "sql"));
            Environment.SetEnvironmentVariable("IIS_METABASE", Metabase);
            if (Environment.GetEnvironmentVariable("COMPUTERNAME") == null)
                Environment.SetEnvironmentVariable("COMPUTERNAME", Environment.MachineName);
            Computer = Environment.GetEnvironmentVariable("COMPUTERNAME");
            Directory.CreateDirectory(WebConnectDatabase.GetConfigFolder());
            File.Delete(Udl);
            Registry.LocalMachine.DeleteSubKeyTree(SqlServerKey, false);
        }

        public void Dispose()
        {
            File.Delete(Udl);
            Registry.LocalMachine.DeleteSubKeyTree(SqlServerKey, false);
            Directory.Delete(Folder, true);
        }

        protected void ListInstance(string Instance)
        {
            using (RegistryKey Key = Registry.LocalMachine.CreateSubKey(SqlServerKey))
                Key.SetValue("InstalledInstances", new string[] { Instance }, RegistryValueKind.MultiString);
        }

        protected static string LocalString(string Catalog)
        {
            return "Provider=SQLOLEDB;Integrated Security=SSPI;Persist Security Info=False;Initial Catalog=" + Catalog + ";Data Source=.";
        }

        /// <summary>
        /// A program instance connected as the start connects it, creating the catalog if need be.
        /// </summary>
        protected static WebConnectDatabase Connect(string Catalog)
        {
            WebConnectDatabase Db = new WebConnectDatabase();
            Xunit.Assert.True(Db.TryUDLConnect(Catalog));
            return Db;
        }

        /// <summary>
        /// Starts the program in an application domain of its own, as a new process would, and gives
        /// its exit code and the SQL it queued last.
        /// </summary>
        protected static int Start(out string Sql, params string[] Args)
        {
            AppDomain Domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Domain.SetData("args", Args);
                Domain.DoCallBack(RunMain);
                Sql = (string)Domain.GetData("sql");
                return (int)Domain.GetData("exit");
            }
            finally
            {
                AppDomain.Unload(Domain);
            }
        }

        static void RunMain()
        {
            AppDomain Domain = AppDomain.CurrentDomain;
            Domain.SetData("exit", Program.Main((string[])Domain.GetData("args")));
            Domain.SetData("sql", WebConnectDatabase.GetDataBaseInstance().GetSQLString());
        }
    }
}
