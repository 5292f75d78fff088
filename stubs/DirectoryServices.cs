// Stand-in for Active Directory with ADSI (System.DirectoryServices): the directory is <STUB_DATA>/directory.json,
// { "DN": { attribute: value or [values] } }, its first entry the domain's root. An entry is read when it is bound
// and written back on every commit or move.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Stubs;

namespace System.DirectoryServices
{
    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException(string message) : base(message)
        {
        }
    }

    public class DirectoryEntry : IDisposable
    {
        private readonly JObject _attributes;

        // path: LDAP://domain (the root), LDAP://DN or LDAP://host/DN
        public DirectoryEntry(string path)
        {
            DataFile = StubData.PathOf("directory.json");
            var directory = Load(DataFile);
            var dn = path.Substring("LDAP://".Length);
            dn = dn.Substring(dn.IndexOf('/') + 1);
            // A DN that is not in the file throws DirectoryServicesCOMException here, in the
            // constructor, whereas the real DirectoryEntry binds lazily and throws only on first
            // use of the object.
            var entry = dn.Contains("=") ? Find(directory, dn) : directory.Properties().First();
            Dn = entry.Name;
            _attributes = (JObject)entry.Value.DeepClone();
            _attributes["distinguishedName"] = Dn;
            Properties = new PropertyCollection(_attributes);
        }

        internal string DataFile { get; }

        internal string Dn { get; private set; }

        public PropertyCollection Properties { get; }

        public string Name => Regex.Match(Dn, @"^(?:[^,\\]|\\.)*").Value;

        /// <summary>
        /// objectGUID is read as a GUID string, giving Guid.Empty when it is absent or unparsable,
        /// whereas through ADSI the attribute's value is a byte array.
        /// </summary>
        public Guid Guid => Guid.TryParse(Properties["objectGUID"].Value as string, out var guid) ? guid : Guid.Empty;

        public void CommitChanges()
        {
            var directory = Load(DataFile);
            var entry = Find(directory, Dn);
            // The whole attribute set cached at bind time is written back, overwriting changes
            // made since through other entries, whereas ADSI writes only the attributes changed on
            // this object.
            var stored = (JObject)_attributes.DeepClone();
            stored.Remove("distinguishedName");
            entry.Value = stored;
            Save(directory);
        }

        public void MoveTo(DirectoryEntry newParent, string newName)
        {
            var directory = Load(DataFile);
            var entry = Find(directory, Dn);
            Dn = newName + "," + newParent.Dn;
            entry.Remove();
            directory.Add(new JProperty(Dn, entry.Value));
            _attributes["distinguishedName"] = Dn;
            Save(directory);
        }

        public void Dispose()
        {
        }

        internal static JObject Load(string file)
        {
            return JObject.Parse(File.ReadAllText(file));
        }

        private void Save(JObject directory)
        {
            File.WriteAllText(DataFile, directory.ToString());
        }

        private static JProperty Find(JObject directory, string dn)
        {
            return directory.Properties().FirstOrDefault(p => p.Name.Equals(dn, StringComparison.OrdinalIgnoreCase))
                ?? throw new DirectoryServicesCOMException("There is no such object on the server: " + dn);
        }
    }

    public class PropertyCollection
    {
        private readonly JObject _attributes;

        internal PropertyCollection(JObject attributes)
        {
            _attributes = attributes;
        }

        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(_attributes, propertyName);
    }

    public class PropertyValueCollection
    {
        private readonly JObject _attributes;
        private readonly string _name;

        internal PropertyValueCollection(JObject attributes, string name)
        {
            _attributes = attributes;
            _name = StubData.NameIn(attributes, name);
        }

        public object Value
        {
            get
            {
                var values = Values().Select(ToObject).ToArray();
                return values.Length == 0 ? null : values.Length == 1 ? values[0] : values;
            }
            set => Store(value == null ? new List<JToken>() : new List<JToken> { JToken.FromObject(value) });
        }

        public void Add(object value)
        {
            var values = Values();
            values.Add(JToken.FromObject(value));
            Store(values);
        }

        public void Remove(object value)
        {
            var values = Values();
            // Every value whose text equals the given value's text, ignoring case, is removed,
            // whereas the real collection removes a single value found by object equality.
            values.RemoveAll(v => v.ToString().Equals(value.ToString(), StringComparison.OrdinalIgnoreCase));
            Store(values);
        }

        public void Clear()
        {
            Store(new List<JToken>());
        }

        internal static List<JToken> Values(JToken attribute)
        {
            return attribute is JArray array ? array.ToList() : attribute == null ? new List<JToken>() : new List<JToken> { attribute };
        }

        private List<JToken> Values()
        {
            return Values(_attributes[_name]);
        }

        private void Store(List<JToken> values)
        {
            if (values.Count == 0)
            {
                _attributes.Remove(_name);
            }
            else
            {
                _attributes[_name] = values.Count == 1 ? values[0] : new JArray(values);
            }
        }

        // Integer attributes come back as Int32, as ADSI gives them.
        private static object ToObject(JToken value)
        {
            var plain = ((JValue)value).Value;
            return plain is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : plain;
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            _searchRoot = searchRoot;
        }

        public string Filter { get; set; }

        /// <summary>
        /// PropertiesToLoad is never read here, and a SearchResult carries only the path, whereas
        /// the real searcher loads the listed attributes into each result.
        /// </summary>
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        // Searches the subtree under the search root.
        public SearchResult FindOne()
        {
            foreach (var entry in DirectoryEntry.Load(_searchRoot.DataFile).Properties())
            {
                var position = 0;
                if ((entry.Name.Equals(_searchRoot.Dn, StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith("," + _searchRoot.Dn, StringComparison.OrdinalIgnoreCase))
                    && Matches(entry, ref position) && position == Filter.Length)
                {
                    return new SearchResult("LDAP://" + entry.Name);
                }
            }

            return null;
        }

        public void Dispose()
        {
        }

        // filter: ( &filter... | |filter... | !filter | (item) | attribute=value ), '*' a wildcard, \xx an escaped character
        private bool Matches(JProperty entry, ref int i)
        {
            Expect('(', ref i);
            bool result;
            var kind = Filter[i];
            if (kind == '&' || kind == '|')
            {
                i++;
                var results = new List<bool>();
                while (i < Filter.Length && Filter[i] == '(')
                {
                    results.Add(Matches(entry, ref i));
                }

                result = kind == '&' ? results.All(r => r) : results.Any(r => r);
            }
            else if (kind == '!')
            {
                i++;
                result = !Matches(entry, ref i);
            }
            else if (kind == '(')
            {
                result = Matches(entry, ref i);
            }
            else
            {
                var end = Filter.IndexOf(')', i);
                var item = end < 0 ? string.Empty : Filter.Substring(i, end - i);
                var equals = item.IndexOf('=');
                if (equals < 1 || item.Contains("("))
                {
                    throw new ArgumentException("The " + Filter + " search filter is invalid.");
                }

                var attribute = item.Substring(0, equals);
                var pattern = "^" + string.Join(".*", item.Substring(equals + 1).Split('*').Select(part => Regex.Escape(
                    Regex.Replace(part, @"\\([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())))) + "$";
                var values = attribute.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase)
                    ? new List<JToken> { entry.Name }
                    : PropertyValueCollection.Values(((JObject)entry.Value).GetValue(attribute, StringComparison.OrdinalIgnoreCase));
                result = values.Any(v => Regex.IsMatch(v.ToString(), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline));
                i = end;
            }

            Expect(')', ref i);
            return result;
        }

        private void Expect(char c, ref int i)
        {
            if (i >= Filter.Length || Filter[i] != c)
            {
                throw new ArgumentException("The " + Filter + " search filter is invalid.");
            }

            i++;
        }
    }

    public class SearchResult
    {
        private readonly string _path;

        internal SearchResult(string path)
        {
            _path = path;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(_path);
        }
    }
}
