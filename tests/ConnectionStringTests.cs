/*
 * Checks the static connection-string and DB.UDL helpers of WebConnectDatabase, first against
 * fixed strings and then against the UDL file that each TestMachine starts without. The last two
 * tests write a UDL that points at this machine and ask whether it names a local data source or a
 * usable catalog. Parallel runs are turned off for the whole assembly because every test class
 * shares one DB.UDL path, one registry key and the process environment variables.
 */
using System;
using System.IO;
using System.Net;
using Xunit;
using WebConnectDbSetup;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebConnectDbSetup.Tests
{
    public class ConnectionStringTests : TestMachine
    {
        [Fact]
        public void ConnectionStringRulesReadEachKeyOrNothing()
        {
            // Sql logs in with a user and a password and names an instance after the backslash,
            // while Sspi uses integrated security, a versioned provider and a bare computer name,
            // so each key reader is tried on both shapes.
            const string Sql = "Provider=SQLOLEDB;Password=pw;User ID=web;Initial Catalog=Shop;Data Source=PC\\SQLEXPRESS";
            const string Sspi = "Provider=SQLOLEDB.1;Integrated Security=SSPI;Initial Catalog=Shop;Data Source=PC";

            Assert.True(WebConnectDatabase.ConnStrUseIntegratedSecurity(Sspi));
            Assert.False(WebConnectDatabase.ConnStrUseIntegratedSecurity(Sql));
            Assert.True(WebConnectDatabase.ConnStrHasValidUserAndPassword(Sql));
            Assert.False(WebConnectDatabase.ConnStrHasValidUserAndPassword(Sspi));
            // A user ID alone is not enough, because the check needs both the user and the
            // password keys.
            Assert.False(WebConnectDatabase.ConnStrHasValidUserAndPassword("User ID=web"));

            Assert.Equal("PC\\SQLEXPRESS", WebConnectDatabase.ConnStrGetDataSource(Sql));
            // The computer part is the data source up to the backslash, so PC\SQLEXPRESS gives PC,
            // and a source with no instance comes back whole.
            Assert.Equal("PC", WebConnectDatabase.ConnStrGetDataSourceComputer(Sql));
            Assert.Equal("PC", WebConnectDatabase.ConnStrGetDataSourceComputer(Sspi));
            Assert.Equal("Shop", WebConnectDatabase.ConnStrGetInitialCatalog(Sql));
            Assert.Equal("SQLOLEDB.1", WebConnectDatabase.ConnStrGetProvider(Sspi));

            // A missing key gives an empty string to each getter, not null.
            Assert.Equal("", WebConnectDatabase.ConnStrGetDataSource("Provider=SQLOLEDB"));
            Assert.Equal("", WebConnectDatabase.ConnStrGetDataSourceComputer("Provider=SQLOLEDB"));
            Assert.Equal("", WebConnectDatabase.ConnStrGetInitialCatalog("Provider=SQLOLEDB"));
            Assert.Equal("", WebConnectDatabase.ConnStrGetProvider("Data Source=PC"));
        }

        [Fact]
        public void UdlFileKeepsTheConnectionString()
        {
            const string ConnStr = "Provider=SQLOLEDB;Integrated Security=SSPI;Initial Catalog=Shop;Data Source=PC";
            // The base class deletes DB.UDL before each test, so the file starts absent and
            // reading it gives an empty string.
            Assert.False(WebConnectDatabase.IsUDLFilePresent());
            Assert.Equal("", WebConnectDatabase.ReadConnectString());
            // An empty file still reads as empty and is not taken as pointing to a valid database.
            File.WriteAllText(Udl, "");
            Assert.Equal("", WebConnectDatabase.ReadConnectString());
            Assert.False(WebConnectDatabase.IsUDLFileToValidDB());

            // Writing twice checks that the second write replaces the first, since only the later
            // string is read back.
            Assert.True(WebConnectDatabase.WriteConnectString("old"));
            Assert.True(WebConnectDatabase.WriteConnectString(ConnStr));

            Assert.True(WebConnectDatabase.IsUDLFilePresent());
            Assert.Equal(ConnStr, WebConnectDatabase.ReadConnectString());
        }

        [Fact]
        public void LocalServerIsKnownByNameOrAddress()
        {
            WebConnectDatabase Db = new WebConnectDatabase();
            // Three names of this machine and one name that cannot resolve, and only the first
            // three must count as local.
            foreach (string Computer in new string[] { "(local)", "localhost", Dns.GetHostName(), "no-such-host.invalid" })
            {
                // LocalString says Data Source=., which is swapped for each name plus an instance,
                // so the locality check sees a real computer part.
                WebConnectDatabase.WriteConnectString(LocalString("Shop").Replace("Data Source=.", "Data Source=" + Computer + "\\SQLEXPRESS"));
                // Reading the UDL succeeds for every name, and only the locality answer differs.
                Assert.True(Db.GetDbConnectString(false));
                Assert.Equal(Computer != "no-such-host.invalid", Db.IsDataSourceLocalIP());
            }
        }

        /// <summary>
        /// The four system databases, given in mixed case, and an empty catalog must all be
        /// refused, so the catalog check ignores case.
        /// </summary>
        [Theory]
        [InlineData("master")]
        [InlineData("MODEL")]
        [InlineData("msdb")]
        [InlineData("TempDB")]
        [InlineData("")]
        public void UdlOnASystemOrNoCatalogIsNotValid(string Catalog)
        {
            // Nothing has been written yet, so this first assertion covers the missing file.
            Assert.False(WebConnectDatabase.IsUDLFileToValidDB());
            WebConnectDatabase.WriteConnectString(LocalString(Catalog));
            Assert.False(WebConnectDatabase.IsUDLFileToValidDB());
        }
    }
}
