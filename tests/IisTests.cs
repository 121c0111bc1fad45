/*
 * Exercises IISConfig and the lookup of the anonymous IIS user against a metabase XML file that
 * each test writes into its own folder, which the base class exposes through IIS_METABASE. The
 * constructor lays out a site with four of the program's files at its root and three under bin.
 * WriteMetabase then describes a web service, a site, its root and a connectionservice virtual
 * directory over that folder. Property reads an attribute back as trimmed lines, and configuring
 * means DoIt followed by UpdateIIS.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;
using WebConnectDbSetup;

namespace WebConnectDbSetup.Tests
{
    public class IisTests : TestMachine
    {
        const string Service = "/LM/W3SVC", VirtualDir = "/LM/W3SVC/1/ROOT/connectionservice";
        /// <summary>
        /// Entries are separated by newlines, and a leading 1 or 0 allows or denies a path, so the
        /// denied log.dll entry must go and the existing entries carry group Grp and description
        /// Desc.
        /// </summary>
        const string Restrictions = "WebSvcExtRestrictionList=\"0,*.dll\n\t\t0,C:\\old\\log.dll,0,Grp,Desc\n\t\t1,C:\\web\\bin\\Ticket.dll,1,Grp,Desc\"";
        static readonly string[] Files = { "Authenticate.dll", "ConnectionServiceIsapi.dll", "domain.dll", "log.dll", "site.dll", "Ticket.dll", "UserAccount.dll" };
        readonly string Site;

        public IisTests()
        {
            Site = Path.Combine(Folder, "site");
            Directory.CreateDirectory(Path.Combine(Site, "bin"));
            // Files at index 0 to 3 go to the site root and the rest go under bin, so Found has to
            // search subfolders.
            for (int i = 0; i < Files.Length; i++)
                File.WriteAllText(Path.Combine(i < 4 ? Site : Path.Combine(Site, "bin"), Files[i]), "");
        }

        void WriteMetabase(string ServiceProperties, string ServerProperties = "")
        {
            // The properties passed in go onto the service element or the site element, and both
            // virtual directories point at the test site folder.
            File.WriteAllText(Metabase, "<?xml version=\"1.0\"?>\n<configuration xmlns=\"urn:microsoft-catalog:XML_Metabase_V64_0\">\n<MBProperty>\n" +
                "<IIsWebService\tLocation =\"/LM/W3SVC\"\n\t\t" + ServiceProperties + "\n\t>\n</IIsWebService>\n" +
                "<IIsWebServer\tLocation =\"/LM/W3SVC/1\" ServerComment=\"Default Web Site\" " + ServerProperties + "/>\n" +
                "<IIsWebVirtualDir\tLocation =\"/LM/W3SVC/1/ROOT\" Path=\"" + Site + "\"/>\n" +
                "<IIsWebVirtualDir\tLocation =\"" + VirtualDir + "\" Path=\"" + Site + "\" DefaultDoc=\"Default.htm\"/>\n" +
                "</MBProperty>\n</configuration>\n");
        }

        string[] Property(string Location, string Name)
        {
            XmlDocument Doc = new XmlDocument();
            using (XmlTextReader Reader = new XmlTextReader(Metabase))
                Doc.Load(Reader);
            // Single throws unless exactly one element has the location, so a duplicated or lost
            // key fails the test.
            XmlElement Key = Doc.SelectNodes("//*[@Location]").Cast<XmlElement>().Single(e => e.GetAttribute("Location").Trim() == Location);
            // Multi-valued properties hold one value per line, and a missing attribute gives a
            // single empty string.
            return Key.GetAttribute(Name).Split('\n').Select(v => v.Trim()).ToArray();
        }

        string Found(string Name)
        {
            // Each name is written once, so the first match is the only one.
            return Directory.GetFiles(Site, Name, SearchOption.AllDirectories)[0];
        }

        static bool Configure()
        {
            IISConfig Iis = new IISConfig();
            Iis.DoIt();
            return Iis.UpdateIIS();
        }

        [Fact]
        public void ConfigureAllowsTheFilesOnceAndAddsLoginSrf()
        {
            WriteMetabase("ApplicationDependencies=\"Active Server Pages;ASP\" " + Restrictions);

            Assert.True(Configure());
            string[] DefaultDoc = Property(VirtualDir, "DefaultDoc");
            // login.srf is put in front of the existing default document in one comma-separated
            // value.
            Assert.Equal(new string[] { "login.srf,Default.htm" }, DefaultDoc);
            string[] List = Property(Service, "WebSvcExtRestrictionList");
            Assert.DoesNotContain("0,C:\\old\\log.dll,0,Grp,Desc", List);
            foreach (string Name in Files)
                Assert.Equal(Name != "Ticket.dll", List.Contains("1," + Found(Name) + ",1,Grp,Desc"));
            Assert.Equal(new string[] { "Active Server Pages;ASP" }, Property(Service, "ApplicationDependencies"));

            // A second run still succeeds and does not add login.srf again.
            Assert.True(Configure());
            Assert.Equal(DefaultDoc, Property(VirtualDir, "DefaultDoc"));
        }

        [Fact]
        public void SiteWithoutAllTheFilesIsLeftAlone()
        {
            WriteMetabase(Restrictions);
            // With one file missing, UpdateIIS fails and the metabase text must stay exactly the
            // same.
            File.Delete(Found("site.dll"));
            string Before = File.ReadAllText(Metabase);

            Assert.False(Configure());
            Assert.Equal(Before, File.ReadAllText(Metabase));
        }

        [Fact]
        public void WithoutAGroupTheDependencyIsAddedAndUsed()
        {
            // Only the wildcard entry exists, so there is no group, and the test expects a second
            // dependency whose text before the semicolon becomes the description and whose text
            // after it becomes the group.
            WriteMetabase("ApplicationDependencies=\"Active Server Pages;ASP\" WebSvcExtRestrictionList=\"0,*.dll\"");

            Assert.True(Configure());
            string[] Dependencies = Property(Service, "ApplicationDependencies");
            Assert.Equal(2, Dependencies.Length);
            string[] Dependency = Dependencies[1].Split(';');
            Assert.Contains("1," + Found("Ticket.dll") + ",1," + Dependency[1] + "," + Dependency[0], Property(Service, "WebSvcExtRestrictionList"));
        }

        [Fact]
        public void TestOneTakesLoginSrfOffDefaultDoc()
        {
            WriteMetabase("DefaultDoc=\"login.srf,index.htm\"", "DefaultDoc=\"login.srf,Default.htm\"");

            // Test(1) removes login.srf from DefaultDoc on both the service and the site and keeps
            // the other documents.
            new IISConfig().Test(1);
            Assert.Equal(new string[] { "index.htm" }, Property(Service, "DefaultDoc"));
            Assert.Equal(new string[] { "Default.htm" }, Property("/LM/W3SVC/1", "DefaultDoc"));
        }

        [Fact]
        public void InternetUserIsTakenFromIis()
        {
            WriteMetabase("AnonymousUserName=\"IUSR\"");
            // IUSR gets the NT AUTHORITY prefix, any other name gets the computer name, and false
            // asks for the bare name.
            Assert.Equal("NT AUTHORITY\\IUSR", WebConnectDatabase.Get_IUSR(true));

            WriteMetabase("AnonymousUserName=\"IUSR_X\"");
            Assert.Equal(Computer + "\\IUSR_X", WebConnectDatabase.Get_IUSR(true));
            Assert.Equal("IUSR_X", WebConnectDatabase.Get_IUSR(false));
        }

        [Fact]
        public void StartWithIisSwitchConfiguresIis()
        {
            string Sql;
            ListInstance("SQLEXPRESS");
            WriteMetabase(Restrictions);

            // The /IIS switch makes Start configure the metabase as well as the database.
            Assert.Equal(0, Start(out Sql, "/IIS"));
            Assert.Equal("login.srf,Default.htm", Property(VirtualDir, "DefaultDoc")[0]);
        }
    }
}
