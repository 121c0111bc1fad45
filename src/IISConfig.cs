/*
 * Finds the local IIS web sites, picks one whose home directory holds a fixed set of seven DLLs,
 * and registers those DLLs as allowed web service extensions in the IIS metabase through
 * System.DirectoryServices. DoIt only reads: TraverseIIS reads the server restriction list and
 * lists the sites, GetDirectory reads each site's physical home path, and SearchFilesInDirectory
 * drops sites that lack any DLL and records full paths under the first remaining one. UpdateIIS
 * must run after DoIt, using the lists it left behind. It prefixes login.srf to DefaultDoc below
 * each kept site, then writes the dependency and restriction entries on the server node. Most
 * failures are caught and written to the debug log instead of being thrown.
 */
using System;
using System.Collections;
using System.DirectoryServices;
using System.Windows.Forms;
using System.IO;

namespace WebConnectDbSetup
{
    /// <summary>
    /// DoIt appends to WebSites and removes from InstallFiles without resetting either, so the
    /// lists describe a single run.
    /// </summary>
    public class IISConfig
    {
      /// <summary>
      /// One entry per IIsWebServer node found by TraverseIIS; after SearchFilesInDirectory only
      /// sites holding every file remain, and entry 0 is the site whose file paths are used.
      /// </summary>
      private ArrayList WebSites;        // WebSiteInfo
      private ArrayList WebDirectory;
      /// <summary>
      /// File names still needing an allowed extension entry. A name leaves when TraverseIIS sees
      /// it already allowed or when SearchFilesInDirectory locates it on disk.
      /// </summary>
      private ArrayList InstallFiles;
      /// <summary>
      /// Names whose existing restriction entry starts with "0"; UpdateIIS deletes those entries
      /// and removes each matched name from this list.
      /// </summary>
      private ArrayList RemoveProhibitFlag; // string
      /// <summary>
      /// Full path of the first match of each located file; each path becomes one new restriction
      /// entry in UpdateIIS.
      /// </summary>
      private ArrayList InstallFilesDir; 
      /// <summary>
      /// Full file list that is never shrunk, because TraverseIIS removes names from InstallFiles
      /// before the site search, which must still test each site against every file.
      /// </summary>
      private ArrayList CopyOfFiles;
      private WebConnectDatabase WebDB;
      /// <summary>
      /// Group id and description text appended to new restriction entries. It is taken from a
      /// matching existing entry, or set by UpdateIIS when no entry matched.
      /// </summary>
      private string GroupName;
      /// <summary>
      /// ADSI path of the W3SVC node, set by TraverseIIS or Test, and opened again by UpdateIIS for
      /// the server-level properties.
      /// </summary>
      private string IisServerName;
      /// <summary>
      /// Set when any listed file appears in the restriction list, whether allowed or prohibited.
      /// </summary>
      private bool   GroupNameFound;

        public IISConfig()
        {
          WebSites=new ArrayList();
          WebDirectory=new ArrayList();
          InstallFiles=new ArrayList();
          RemoveProhibitFlag=new ArrayList();
          InstallFilesDir=new ArrayList();
          CopyOfFiles=new ArrayList();
          InstallFiles.Add("Authenticate.dll");
          InstallFiles.Add("ConnectionServiceIsapi.dll");
          InstallFiles.Add("domain.dll");
          InstallFiles.Add("log.dll");
          InstallFiles.Add("site.dll");
          InstallFiles.Add("Ticket.dll");
          InstallFiles.Add("UserAccount.dll");
          // The copy is taken here, before TraverseIIS can remove any name from InstallFiles.
          for (int i =0 ; i < InstallFiles.Count ; i++)
            CopyOfFiles.Add(InstallFiles[i]);
          GroupName="";
          GroupNameFound=false;
          IisServerName="";
          WebDB=WebConnectDatabase.GetDataBaseInstance();
        }

        /// <summary>
        /// Reads the metabase and the file system and writes nothing; call it before UpdateIIS.
        /// </summary>
        public void DoIt()
        {
          // The order matters. TraverseIIS fills WebSites and IisServerName. GetDirectory needs
          // WebSites, and SearchFilesInDirectory needs each site's Path. LogWebSiteSettings only logs.
          TraverseIIS();
          GetDirectory();
          SearchFilesInDirectory();
          LogWebSiteSettings();
          // Anything left here was neither allowed already nor found under the chosen site, and
          // UpdateIIS will then refuse to run.
          if (InstallFiles.Count >0)
          {
            WebConnectDatabase.MyDebug("ERROR - Could not find all file, that need to be configured in ISS");
          }
        }

        /// <summary>
        /// Diagnostic dump of the server and its sites to the debug log. With TestNo 1 it also
        /// removes a leading "login.srf," from DefaultDoc, which undoes UpdateIIS.
        /// </summary>
        public void Test(int TestNo)
        {
          DirectoryEntry rootEntry;
          string path;
          PropertyValueCollection objPropertyValCollection;
          try
          {
            // The loop body runs once; i is not used inside it.
            for (int i =0 ; i <1 ;i++)
            {
              path="localhost";           // Gets the node name 
              path=@"IIS://" + path + @"/W3SVC";
              IisServerName=path;
              rootEntry = new DirectoryEntry(path);
              WebConnectDatabase.MyDebug("Name            : "+rootEntry.Name);
              WebConnectDatabase.MyDebug("SchemaClassName : "+rootEntry.SchemaClassName);
              WebConnectDatabase.MyDebug("Count           : "+rootEntry.Properties.Count.ToString());
              
              foreach (DictionaryEntry keyset in rootEntry.Properties)
              {
                WebConnectDatabase.MyDebug("Main Key:"+keyset.Key.ToString());
                objPropertyValCollection =(PropertyValueCollection) keyset.Value;
                for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                {
                  WebConnectDatabase.MyDebug("  - "+objPropertyValCollection[cc].ToString());
                }
                if ((keyset.Key.ToString().CompareTo("DefaultDoc")==0) && (TestNo==1))
                {
                  objPropertyValCollection=(PropertyValueCollection) keyset.Value;
                  for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                  {
                    WebConnectDatabase.MyDebug("DefaultDoc #1- "+objPropertyValCollection[cc].ToString());
                    string tmp=objPropertyValCollection[cc].ToString();
                    if (tmp.StartsWith("login.srf",StringComparison.OrdinalIgnoreCase))
                    {
                      // Substring(10) drops the nine letters of login.srf plus the separator after
                      // them, so "login.srf,default.htm" becomes "default.htm". A value of exactly
                      // "login.srf" throws here, and the outer catch logs it and ends the whole
                      // dump.
                      tmp=tmp.Substring(10);
                      objPropertyValCollection.RemoveAt(cc);
                      objPropertyValCollection.Insert(cc,tmp);
                      WebConnectDatabase.MyDebug("Change DefaultDoc #1:"+tmp);
                      rootEntry.CommitChanges();
                    }
                  }
                }
              }

              // Walks three levels: each child of W3SVC, then the children of each site (such as
              // ROOT), then their children, logging the properties at each level.
              foreach (DirectoryEntry child in rootEntry.Children)
              {
                  WebConnectDatabase.MyDebug("-------------------------------------");
                  WebConnectDatabase.MyDebug("Name            : "+child.Name);
                  WebConnectDatabase.MyDebug("SchemaClassName : "+child.SchemaClassName);
                  WebConnectDatabase.MyDebug("UserName        : "+child.Username);
                  WebConnectDatabase.MyDebug("Count           : "+child.Properties.Count.ToString());
                  
                  if (child.SchemaClassName=="IIsWebServer")
                  {
                    foreach (DirectoryEntry child2 in child.Children)
                    {
                      WebConnectDatabase.MyDebug("$-------------------------------------");
                      WebConnectDatabase.MyDebug("$Name            : "+child2.Name);
                      WebConnectDatabase.MyDebug("$SchemaClassName : "+child2.SchemaClassName);
                      WebConnectDatabase.MyDebug("$UserName        : "+child2.Username);
                      WebConnectDatabase.MyDebug("$Count           : "+child2.Properties.Count.ToString());
                      
                      foreach (DirectoryEntry child3 in child2.Children)
                      {
                        WebConnectDatabase.MyDebug("%-------------------------------------");
                        WebConnectDatabase.MyDebug("%Name            : "+child3.Name);
                        WebConnectDatabase.MyDebug("%SchemaClassName : "+child3.SchemaClassName);
                        WebConnectDatabase.MyDebug("%UserName        : "+child3.Username);
                        WebConnectDatabase.MyDebug("%Count           : "+child3.Properties.Count.ToString());
                                  
                        foreach (DictionaryEntry keyset in child3.Properties)
                        {
                          WebConnectDatabase.MyDebug("% Key :"+keyset.Key.ToString());
                          objPropertyValCollection =(PropertyValueCollection) keyset.Value;
                          for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                          {
                            WebConnectDatabase.MyDebug("  - "+objPropertyValCollection[cc].ToString());
                          }
                        }
                      }           
                      foreach (DictionaryEntry keyset in child2.Properties)
                      {
                        WebConnectDatabase.MyDebug("$ Key:"+keyset.Key.ToString());
                        objPropertyValCollection =(PropertyValueCollection) keyset.Value;
                        for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                        {
                          WebConnectDatabase.MyDebug("  - "+objPropertyValCollection[cc].ToString());
                        }
                      }
                    }
                  }

                  // The site's own properties are printed after its nested nodes, and only this
                  // level and the root get the DefaultDoc rewrite.
                  foreach (DictionaryEntry keyset in child.Properties)
                  {
                    WebConnectDatabase.MyDebug("# Key:"+keyset.Key.ToString());
                    objPropertyValCollection =(PropertyValueCollection) keyset.Value;
                    for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                    {
                      WebConnectDatabase.MyDebug("  - "+objPropertyValCollection[cc].ToString());
                    }
                    if ((keyset.Key.ToString().CompareTo("DefaultDoc")==0) && (TestNo==1))
                    {
                      objPropertyValCollection=(PropertyValueCollection) keyset.Value;
                      int ValueCount=objPropertyValCollection.Count;
                      for (int cc=0 ; cc < ValueCount ; cc++)
                      {
                        WebConnectDatabase.MyDebug("DefaultDoc #2 - "+objPropertyValCollection[cc].ToString());
                        string tmp=objPropertyValCollection[cc].ToString();
                        if (tmp.StartsWith("login.srf",StringComparison.OrdinalIgnoreCase))
                        {
                          tmp=tmp.Substring(10);
                          // Removes the old value before inserting the stripped one at index 0.
                          // ValueCount is read once before the loop.
                          objPropertyValCollection.RemoveAt(cc);
                          objPropertyValCollection.Insert(0,tmp);
                          WebConnectDatabase.MyDebug("Change DefaultDoc #2:"+tmp);
                          child.CommitChanges();
                        }
                      }
                    }
                  }
                }
            }
          }
          catch (Exception e)
          {
            WebConnectDatabase.MyDebug("ERROR :"+e.Message);
          }

        }

        /// <summary>
        /// Returns false when any file is still unresolved or a server-level step throws. A failing
        /// DefaultDoc update for one site is only logged.
        /// </summary>
        public bool UpdateIIS()
        {
          bool result=true;
          // Leaves before changing anything, so a partial file set never reaches the metabase.
          if (InstallFiles.Count >0)
          {
            return false;
          }

          for (int i = 0 ; i < WebSites.Count ; i++)
          {
            WebSiteInfo wsi=(WebSiteInfo)WebSites[i];
            try
            {
              String path = wsi.WebSite+"/ROOT";
              string source;
              PropertyValueCollection objPropertyValCollection;
              using (DirectoryEntry entry = new DirectoryEntry(path))
              foreach( DirectoryEntry entry1 in entry.Children )
              using (entry1)
              {
                // Children whose names contain any of these substrings are left untouched.
                // Contains is case-sensitive, so "IISADMIN" would not be skipped.
                if ((!entry1.Name.Contains("localstart.asp")) &&
                    (!entry1.Name.Contains("IISHelp")) &&   
                    (!entry1.Name.Contains("iisadmin")) &&   
                    (!entry1.Name.Contains("Printers")) &&   
                    (!entry1.Name.Contains("VirtualServer")) &&   
                    (!entry1.Name.Contains("aspnet_client")) )
                {

                  WebConnectDatabase.MyDebug("-------------------------------------");
                  WebConnectDatabase.MyDebug("Name            : "+entry1.Name);
                  WebConnectDatabase.MyDebug("SchemaClassName : "+entry1.SchemaClassName);
              
                  foreach (DictionaryEntry dEntry in entry1.Properties)
                  {
                    if (dEntry.Key.ToString().CompareTo("DefaultDoc")==0)
                    {
                        objPropertyValCollection=(PropertyValueCollection) dEntry.Value;

                        // Only the first value is read. It holds the whole comma-separated list,
                        // so "default.htm,index.htm" becomes "login.srf,default.htm,index.htm".
                        if (objPropertyValCollection.Count>=1)
                        {
                          source=objPropertyValCollection[0].ToString();

                          WebConnectDatabase.MyDebug("Website :"+wsi.WebSite);
                          WebConnectDatabase.MyDebug("DefaultDoc - #"+source);

                          // The check is case-insensitive, so a second run, or a value starting
                          // with "Login.srf", leaves DefaultDoc as it is.
                          if (source.StartsWith("login.srf",StringComparison.OrdinalIgnoreCase)==false)
                          {
                            source="login.srf,"+source;                           // 27-01-2010
                            objPropertyValCollection.RemoveAt(0);
                            objPropertyValCollection.Insert(0,source);
                            WebConnectDatabase.MyDebug("Change DefaultDoc:"+source);
                            entry1.CommitChanges();
                          }
                          else
                          {
                            WebConnectDatabase.MyDebug("No change need to be done on: DefaultDoc");
                          }
                        }
                    }
                  }
                }
              }
            }
            catch (Exception e)
            {
              // The error is logged and the loop moves on to the next site without changing
              // result.
              WebConnectDatabase.MyDebug("ERROR updateing DefaultDoc"+e.Message);
            }
          }


          // Empty when every file was already allowed in TraverseIIS. The server node is then not
          // touched and the method reports success.
          if (InstallFilesDir.Count ==0)
          {
            return true;
          }


// -----------------------------    Server . IIS maintenance   
          try
          {
            PropertyValueCollection objPropertyValCollection;
            // Same W3SVC node that TraverseIIS opened; the restriction list and dependencies are
            // server-wide properties.
            DirectoryEntry entry = new DirectoryEntry(IisServerName);

            // A dependency is added only when no existing extension entry supplied a group.
            // GroupName then becomes "CalterixCM,CalteRix Connection Manager", which supplies the
            // group-id and description fields of the new entries.
            if (GroupNameFound==false)
            {
              // The dependency is written only if the ApplicationDependencies property is present.
              // Otherwise GroupName stays "", and new entries end in ",1," with no group text.
              foreach (DictionaryEntry dEntry in entry.Properties)
              {
                if (dEntry.Key.ToString().CompareTo("ApplicationDependencies")==0)
                {
                  string prop="CalterixCM";
                  string CalteRixCM="CalteRix Connection Manager";
                  string source2;
                  objPropertyValCollection=(PropertyValueCollection) dEntry.Value;
                  GroupName=prop+","+CalteRixCM;
                  // The dependency value puts the description first with a ';' separator, the
                  // reverse of the comma-separated pair kept in GroupName.
                  source2=CalteRixCM+";"+prop;
                  objPropertyValCollection.Add(source2);
                  entry.CommitChanges();
                  WebConnectDatabase.MyDebug("Add - ApplicationDependencies:"+CalteRixCM+";"+prop);
                }
              }

            }

            foreach (DictionaryEntry dEntry in entry.Properties)
            {
              if (dEntry.Key.ToString().CompareTo("WebSvcExtRestrictionList")==0)
              {
                // Entries are walked from the end, so RemoveAt(x) cannot shift an entry that is
                // still to be visited. A match needs "\NAME," in upper case and a leading "0". For
                // example, "0,C:\web\bin\LOG.DLL,1,..." matches the name log.dll.
                if (RemoveProhibitFlag.Count > 0)               // Remove old 
                { 
                  objPropertyValCollection=(PropertyValueCollection) dEntry.Value;
                  for (int x=objPropertyValCollection.Count-1 ; x >= 0  ; x--)
                  {
                    string source1=objPropertyValCollection[x].ToString();
                    for (int x2=RemoveProhibitFlag.Count-1 ; x2 >= 0 ; x2--)
                    {
                      string srchTxth=(string)RemoveProhibitFlag[x2];
                      string tst=source1.ToUpper();
            
                      if ((tst.Contains(@"\"+srchTxth.ToUpper()+","))&&
                        (source1.StartsWith("0")==true))
                      {
                        WebConnectDatabase.MyDebug("Remove Web Service Extension:"+source1);
                        objPropertyValCollection.RemoveAt(x);
                        RemoveProhibitFlag.RemoveAt(x2);
                        entry.CommitChanges();
                      }
                    }
                  }
                }
                // Each located path is added and committed one at a time, with no duplicate check
                // here. Already allowed files were dropped in TraverseIIS, so InstallFilesDir
                // holds only new ones.
                objPropertyValCollection=(PropertyValueCollection) dEntry.Value;
                for (int x=0 ; x < InstallFilesDir.Count ; x++)
                {
                  string source1=(string)InstallFilesDir[x];          // Directory path
                  // The entry has the form "allowed,path,deletable,group,description". For
                  // example, "1,C:\web\bin\log.dll,1,CalterixCM,CalteRix Connection Manager". The
                  // path is the full file path returned by Directory.GetFiles.
                  string source2=@"1,"+source1+@",1,"+GroupName;
                  objPropertyValCollection.Add(source2);
                  entry.CommitChanges();
                  WebConnectDatabase.MyDebug("Add - WebSvcExtRestrictionList:"+source2);
                }
              }
            }
          }
          catch (Exception e)
          {
            // Any server-level failure sets result to false, but changes committed before it stay
            // in the metabase.
            WebConnectDatabase.MyDebug("ERROR Update ISS COnfig:"+e.Message);
            result=false;
          }
          return result;
        }

        /// <summary>
        /// Reads the server-level restriction list to learn which files are already allowed or
        /// prohibited and which group they use, then lists the sites.
        /// </summary>
        private void TraverseIIS()
        {
          try
          {
            // The loop body runs once; i is not used inside it.
            for (int i =0 ; i <1 ;i++)
            {
              string path="localhost";           // Gets the node name 
              path=@"IIS://" + path + @"/W3SVC";
              IisServerName=path;
              DirectoryEntry rootEntry = new DirectoryEntry(path);
              WebConnectDatabase.MyDebug("Name            : "+rootEntry.Name);
              WebConnectDatabase.MyDebug("SchemaClassName : "+rootEntry.SchemaClassName);
              WebConnectDatabase.MyDebug("Count           : "+rootEntry.Properties.Count.ToString());
              
              foreach (DictionaryEntry keyset in rootEntry.Properties)
              {
                if (keyset.Key.ToString().CompareTo("ApplicationDependencies")==0)
                {
                  PropertyValueCollection objPropertyValCollection=(PropertyValueCollection) keyset.Value;
                  for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                  {
                    WebConnectDatabase.MyDebug(" ApplicationDependencies # "+objPropertyValCollection[cc].ToString());
                  }
                }
                if (keyset.Key.ToString().CompareTo("WebSvcExtRestrictionList")==0)
                {
                  PropertyValueCollection objPropertyValCollection=(PropertyValueCollection) keyset.Value;
                  for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                  {
                    string source=objPropertyValCollection[cc].ToString();
                    // A name matches only when a backslash comes before it and a comma after it.
                    // For example, "\log.dll," does not match inside "\catalog.dll,".
                    for (int ccc = 0 ; ccc < InstallFiles.Count ; ccc++)
                    {
                      string source1=(string)InstallFiles[ccc];
                      string source2=source.ToUpper();
                      if (source2.Contains(@"\"+source1.ToUpper()+"," ))
                      {
                        // Files that are already allowed are dropped, so UpdateIIS does not add
                        // them again. Prohibited files ("0") stay in InstallFiles and are also
                        // queued in RemoveProhibitFlag, so the old entry is removed before an
                        // allowed one is added.
                        if (source.StartsWith("1"))
                        {
                          WebConnectDatabase.MyDebug("File is configured:"+source1);
                          // Safe despite the removal inside the loop, because the break below ends
                          // the scan of this entry at once.
                          InstallFiles.RemoveAt(ccc);
                        }
                        if (source.StartsWith("0"))
                        {
                          RemoveProhibitFlag.Add(source1);
                        }
                        // Steps to the group text. #1 finds the file name, #2 the comma ending the
                        // path, and #3 the comma after the deletable flag. For example,
                        // "1,C:\w\log.dll,1,G,Desc" yields "G,Desc". Every match overwrites
                        // GroupName, so the last matched entry wins.
                        int i1=source2.IndexOf(@"\"+source1.ToUpper()+",");     // #1
                        i1=source.IndexOf(",",i1);                              // #2
                        i1=source.IndexOf(",",i1+1);                            // #3
                        source2=source.Substring(i1+1);
                        GroupName=source2;
                        GroupNameFound=true;
                        break;
                      }
                    }
                    WebConnectDatabase.MyDebug(" WebSvcExtRestrictionList # "+objPropertyValCollection[cc].ToString());
                  }

                }
              }

              // Each site keeps its ADSI path with an empty Path; GetDirectory reads the physical
              // path later.
              foreach (DirectoryEntry child2 in rootEntry.Children)
              {
                if (child2.SchemaClassName=="IIsWebServer")
                {
                  WebSiteInfo wSite=new WebSiteInfo();
                  wSite.Path="";
                  wSite.WebSite=child2.Path;                // Contains W3SVC
                  WebSites.Add(wSite);
                  WebConnectDatabase.MyDebug("IIsWebServer - : "+wSite.WebSite);
                }
              }
            }
          }
          catch (Exception e)
          {
            // An exception ends the traversal, so WebSites may be partial or empty and
            // IisServerName may already be set.
            WebConnectDatabase.MyDebug("ERROR :"+e.Message);
          }
        }
        /// <summary>
        /// Logs the anonymous user and default document of each site node, changing nothing.
        /// </summary>
        private void LogWebSiteSettings()
        {
          for (int i =0 ; i < WebSites.Count ; i++)
          {
            string source=((WebSiteInfo)WebSites[i]).WebSite;
            WebConnectDatabase.MyDebug("Traverse WebSite            : "+source);
            try
            {
              DirectoryEntry entry = new DirectoryEntry(source);
              foreach (DictionaryEntry keyset in entry.Properties)
              {
                if (keyset.Key.ToString().CompareTo("AnonymousUserName")==0)
                {
                  PropertyValueCollection objPropertyValCollection=(PropertyValueCollection) keyset.Value;
                  for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                  {
                    string anon=objPropertyValCollection[0].ToString();
                    WebConnectDatabase.MyDebug("AnonymousUserName - :"+anon);
                  }
                }

                if (keyset.Key.ToString().CompareTo("DefaultDoc")==0)
                {
                  PropertyValueCollection objPropertyValCollection=(PropertyValueCollection) keyset.Value;
                  for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                  {
                    string tmp=objPropertyValCollection[0].ToString();
                    WebConnectDatabase.MyDebug("DefaultDoc - :"+tmp);
                  }
                }
              }
            }
            catch (Exception e)
            {
              WebConnectDatabase.MyDebug("ERROR finding ??"+e.Message);
            }
          }
        }



        /// <summary>
        /// Reads the Path property of each site's Root node, its physical home directory. If
        /// several values exist the last one is kept, and a site without Path keeps "".
        /// </summary>
        private void GetDirectory()
        {
          for (int i=0 ; i< WebSites.Count ; i++)
          {
            WebSiteInfo wsi=(WebSiteInfo)WebSites[i];
            string source=wsi.WebSite;
            try
            {
              DirectoryEntry entry = new DirectoryEntry(source+"/Root");
              foreach (DictionaryEntry keyset in entry.Properties)
              {
                if (keyset.Key.ToString().CompareTo("Path")==0)
                {
                  PropertyValueCollection objPropertyValCollection=(PropertyValueCollection) keyset.Value;
                  for (int cc=0 ; cc < objPropertyValCollection.Count ; cc++)
                  {
                    string tmp=objPropertyValCollection[cc].ToString();
                    wsi.Path=tmp;
                    WebConnectDatabase.MyDebug("GetDirectory: "+wsi.WebSite+", "+tmp);
                  }
                }
              }
            }
            catch (Exception e)
            {
              WebConnectDatabase.MyDebug("ERROR finding directory:"+e.Message);
            }
          }

        }

        /// <summary>
        /// Works in two phases. First it drops every site whose home tree lacks any of the full
        /// file list. Then it takes the first remaining site and records where each
        /// still-unresolved file lies.
        /// </summary>
        private void SearchFilesInDirectory()
        {
          int x;
          ArrayList CentralFiles;
          String path;
          String srchTxt=null;

          CentralFiles=new ArrayList();
          // Runs backwards so that WebSites.RemoveAt(i) cannot skip a site.
          for (int i = WebSites.Count-1 ; i >= 0 ; i--)
          {
            path=((WebSiteInfo)WebSites[i]).Path;
            // Every site is tested against the whole list from CopyOfFiles, so files that are
            // already allowed must also be present under it.
            CentralFiles.Clear();
            for (int ii=0 ; ii < CopyOfFiles.Count ; ii++)
              CentralFiles.Add(CopyOfFiles[ii]);
            for (x=CentralFiles.Count-1 ; x >= 0 ; x--)
            {
              try
              {
                srchTxt=(string)CentralFiles[x];
                // Recursive search using the file name as the pattern. If GetFiles throws, for
                // example on an empty Path, the name stays in CentralFiles and the site is
                // dropped.
                string[] foundfiles = System.IO.Directory.GetFiles(path,srchTxt, System.IO.SearchOption.AllDirectories);
                if (foundfiles.Length>=1)
                {
                  CentralFiles.RemoveAt(x);
                }
              }
              catch (Exception e)
              {
                WebConnectDatabase.MyDebug("SearchFilesInDirectory - "+srchTxt+" in "+path+": "+e.Message);
              }
            }
            if (CentralFiles.Count!=0)
            {
              WebConnectDatabase.MyDebug("SearchFilesInDirectory - NOT in: "+path);
              // Dropped sites are also skipped by the DefaultDoc update in UpdateIIS.
              WebSites.RemoveAt(i);
            }
          }
          if (WebSites.Count==0)
          {
            WebConnectDatabase.MyDebug("ERROR finding all files - No website include all files");
            return;
          }
          // When several sites hold every file, the one earliest in metabase order is used and the
          // others are ignored here.
          WebSiteInfo wsi=(WebSiteInfo)WebSites[0];
          path=wsi.Path;
          WebConnectDatabase.MyDebug("SearchFilesInDirectory - Found: "+wsi.WebSite+", "+path);

          // Only names still in InstallFiles are searched, so files already allowed get no new
          // entry. Running backwards keeps RemoveAt(x) from skipping a name.
          for (x=InstallFiles.Count-1 ; x >= 0 ; x--)
          {
            try
            {
              srchTxt=(string)InstallFiles[x];
              string[] foundfiles = System.IO.Directory.GetFiles(path,srchTxt, System.IO.SearchOption.AllDirectories);
              if (foundfiles.Length>=1)
              {
                // GetFiles returns the full path, such as "C:\web\bin\log.dll", and only the first
                // hit is used when the tree holds several copies.
                InstallFilesDir.Add(foundfiles[0]);                   // Insert path Directory
                InstallFiles.RemoveAt(x);
              }
            }
            catch (Exception ex)
            {
              WebConnectDatabase.MyDebug("ERROR finding file:"+srchTxt+", "+path);
              WebConnectDatabase.MyDebug("ERROR Mesg:"+ex.Message);
            }
          }
        }
    }
}
