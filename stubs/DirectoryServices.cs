// Stand-in for System.DirectoryServices off Windows, where Mono's speaks LDAP only and there is no
// IIS. IIS://localhost/<key> is the metabase key /LM/<key> of the XML file named by IIS_METABASE
// (IIS 6 MetaBase.xml layout: an element with a Location attribute is a key, its element name the
// class, each other attribute a property with a value a line); unset, IIS is not installed.
// WinNT://<computer>,computer holds this machine's user accounts, read from /etc/passwd.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private string EntryPath;
        private string EntryName;
        private string ClassName;
        private PropertyCollection Props;
        private List<DirectoryEntry> Entries;

        public DirectoryEntry(string Path)
        {
            EntryPath = Path;
        }

        public string Path
        {
            get { return EntryPath; }
        }

        public string Name
        {
            get { Bind(); return EntryName; }
        }

        public string SchemaClassName
        {
            get { Bind(); return ClassName; }
        }

        public string Username
        {
            get { return null; }
        }

        public string NativeGuid
        {
            // NativeGuid here is an MD5 hash of the lowercased path, so it depends only on the
            // path, whereas the real property is read from the directory object.
            get { Bind(); return new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(EntryPath.ToLowerInvariant()))).ToString("N"); }
        }

        public PropertyCollection Properties
        {
            get { Bind(); return Props; }
        }

        public DirectoryEntries Children
        {
            get { Bind(); return new DirectoryEntries(Entries); }
        }

        // Holds no handle: the metabase file is read and written whole on each call
        public void Dispose()
        {
        }

        // Writes this key's properties back into the metabase, the values of each a line
        public void CommitChanges()
        {
            Bind();
            XmlDocument Metabase = Load();
            XmlElement Key = Find(Metabase);
            foreach (DictionaryEntry Property in Props)
            {
                List<object> Values = ((PropertyValueCollection)Property.Value).Items;
                if (Values.Count == 0)
                    Key.RemoveAttribute((string)Property.Key);
                else
                    Key.SetAttribute((string)Property.Key, String.Join("\n", Values.ConvertAll(delegate (object v) { return v.ToString(); }).ToArray()));
            }
            Metabase.Save(Environment.GetEnvironmentVariable("IIS_METABASE"));
        }

        private void Bind()
        {
            if (Props != null)
                return;

            PropertyCollection Found = new PropertyCollection();
            Entries = new List<DirectoryEntry>();
            if (EntryPath.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase) && EntryPath.EndsWith(",computer", StringComparison.OrdinalIgnoreCase))
            {
                EntryName = EntryPath.Substring(8, EntryPath.Length - 17);
                ClassName = "Computer";
                // A computer's children here are only the accounts in /etc/passwd, each with no
                // properties and no children; WinNT also lists groups, services and other objects.
                foreach (string Line in File.ReadAllLines("/etc/passwd"))
                {
                    string Account = Line.Split(':')[0];
                    if (Account.Length == 0)
                        continue;
                    DirectoryEntry User = new DirectoryEntry("WinNT://" + EntryName + "/" + Account);
                    User.EntryName = Account;
                    User.ClassName = "User";
                    User.Props = new PropertyCollection();
                    User.Entries = new List<DirectoryEntry>();
                    Entries.Add(User);
                }
            }
            else if (EntryPath.StartsWith("IIS://localhost/", StringComparison.OrdinalIgnoreCase))
            {
                XmlElement Key = Find(Load());
                string Location = Key.GetAttribute("Location").Trim();
                EntryName = Location.Substring(Location.LastIndexOf('/') + 1);
                ClassName = Key.LocalName;
                foreach (XmlAttribute Attribute in Key.Attributes)
                {
                    if (Attribute.Name == "Location")
                        continue;
                    // Each value comes back as a trimmed string and blank lines are dropped, while
                    // the real IIS provider gives values the types of the metabase schema, such as
                    // numbers for DWORD properties.
                    foreach (string Value in Attribute.Value.Split('\n'))
                    {
                        if (Value.Trim().Length > 0)
                            Found[Attribute.Name].Add(Value.Trim());
                    }
                }
                foreach (XmlElement Child in Key.OwnerDocument.SelectNodes("//*[@Location]"))
                {
                    string ChildLocation = Child.GetAttribute("Location").Trim();
                    if (ChildLocation.StartsWith(Location + "/", StringComparison.OrdinalIgnoreCase) && ChildLocation.IndexOf('/', Location.Length + 1) < 0)
                        Entries.Add(new DirectoryEntry(EntryPath + "/" + ChildLocation.Substring(Location.Length + 1)));
                }
            }
            else
                throw new COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));

            Props = Found;
        }

        private static XmlDocument Load()
        {
            string File = Environment.GetEnvironmentVariable("IIS_METABASE");
            if (String.IsNullOrEmpty(File) || !System.IO.File.Exists(File))
                throw new COMException("The system cannot find the path specified.", unchecked((int)0x80070003));

            XmlDocument Metabase = new XmlDocument();
            Metabase.PreserveWhitespace = true;
            using (XmlTextReader Reader = new XmlTextReader(File))
                Metabase.Load(Reader);
            return Metabase;
        }

        // The metabase key of this entry's IIS path
        private XmlElement Find(XmlDocument Metabase)
        {
            string Location = "/LM/" + EntryPath.Substring("IIS://localhost/".Length).TrimEnd('/');
            foreach (XmlElement Key in Metabase.SelectNodes("//*[@Location]"))
            {
                if (String.Compare(Key.GetAttribute("Location").Trim(), Location, true) == 0)
                    return Key;
            }
            throw new COMException("The system cannot find the path specified.", unchecked((int)0x80070003));
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private List<DirectoryEntry> Entries;

        internal DirectoryEntries(List<DirectoryEntry> Children)
        {
            Entries = Children;
        }

        public IEnumerator GetEnumerator()
        {
            return Entries.GetEnumerator();
        }
    }

    public class PropertyCollection : IEnumerable
    {
        private List<string> Names = new List<string>();
        private Dictionary<string, PropertyValueCollection> Values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get { return Names.Count; }
        }

        // A property not set yet gives an empty collection that values may be added to
        public PropertyValueCollection this[string Name]
        {
            get
            {
                if (!Values.ContainsKey(Name))
                {
                    Names.Add(Name);
                    Values[Name] = new PropertyValueCollection();
                }
                return Values[Name];
            }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (string Name in Names.ToArray())
                yield return new DictionaryEntry(Name, Values[Name]);
        }
    }

    public class PropertyValueCollection
    {
        internal List<object> Items = new List<object>();

        public int Count
        {
            get { return Items.Count; }
        }

        public object this[int Index]
        {
            get { return Items[Index]; }
        }

        public object Value
        {
            get { return Items.Count == 0 ? null : Items.Count == 1 ? Items[0] : Items.ToArray(); }
        }

        public int Add(object Value)
        {
            Items.Add(Value);
            return Items.Count - 1;
        }

        public void Insert(int Index, object Value)
        {
            Items.Insert(Index, Value);
        }

        public void RemoveAt(int Index)
        {
            Items.RemoveAt(Index);
        }
    }
}
