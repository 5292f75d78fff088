// Stand-in for the ConfigMgr SMS Provider (WMI): the site's instances are kept in <STUB_DATA>/site.json as
// { "Class": [ { property: value, ... } ] }, embedded objects carrying their class in "__CLASS".
// Each call reads the file; each change is written back at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    public class SmsException : Exception
    {
        public SmsException(string details) : base(details)
        {
            Details = details;
        }

        public string Details { get; }
    }

    public class SmsQueryException : SmsException
    {
        public SmsQueryException(string details) : base(details)
        {
        }
    }

    public abstract class IResultObject : IEnumerable
    {
        internal IResultObject(WqlConnectionManager connection, string className, JObject obj)
        {
            Connection = connection;
            ObjectClass = (string)obj?["__CLASS"] ?? className;
            Obj = obj;
        }

        internal WqlConnectionManager Connection { get; }

        internal JObject Obj { get; }

        public string ObjectClass { get; }

        public ResultProperty this[string name] => new ResultProperty(Obj, name);

        public Dictionary<string, IResultObject> EmbeddedProperties =>
            (Obj.GetValue("EmbeddedProperties", StringComparison.OrdinalIgnoreCase) as JObject)?.Properties().ToDictionary(
                p => p.Name, p => (IResultObject)new WqlResultObject(Connection, null, (JObject)p.Value), StringComparer.OrdinalIgnoreCase);

        public void Delete()
        {
            var root = Obj.Root;
            Obj.Remove();
            Connection.Save(root);
        }

        public virtual IEnumerator GetEnumerator()
        {
            yield break;
        }
    }

    public class ResultProperty
    {
        private readonly JObject _obj;
        private readonly string _name;

        internal ResultProperty(JObject obj, string name)
        {
            _obj = obj;
            _name = StubData.NameIn(obj, name);
        }

        public string StringValue
        {
            get => _obj[_name]?.ToString();
            set => _obj[_name] = value;
        }

        public int IntegerValue => _obj[_name]?.Value<int>() ?? 0;
    }
}

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager : IDisposable
    {
        private string _file;

        public WqlConnectionManager()
        {
            QueryProcessor = new WqlQueryProcessor(this);
        }

        public WqlQueryProcessor QueryProcessor { get; }

        /// <summary>
        /// The server name is ignored, and success means only that site.json exists in the data
        /// folder, whereas the real manager connects to the SMS Provider on that server.
        /// </summary>
        public bool Connect(string server)
        {
            _file = StubData.PathOf("site.json");
            return File.Exists(_file);
        }

        public void Close()
        {
            _file = null;
        }

        public void Dispose()
        {
            Close();
        }

        public IResultObject CreateInstance(string className)
        {
            return new WqlResultObject(this, className, new JObject { ["__CLASS"] = className });
        }

        // path: Class.Key=value
        public IResultObject GetInstance(string path)
        {
            var m = Regex.Match(path, @"^(\w+)\.(\w+)=""?([^""]*)""?$");
            var instance = Instances(Load(), m.Groups[1].Value)
                .FirstOrDefault(o => string.Equals(o.GetValue(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)?.ToString(), m.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
            if (!m.Success || instance == null)
            {
                throw new SmsQueryException("Not found: " + path);
            }

            return new WqlResultObject(this, m.Groups[1].Value, instance);
        }

        public IResultObject ExecuteMethod(string className, string methodName, Dictionary<string, object> inParams)
        {
            // Only ClearLastNBSAdvForMachines on SMS_Collection is known, and any other static
            // method throws SmsException instead of running on the provider.
            if (className + "." + methodName != "SMS_Collection.ClearLastNBSAdvForMachines")
            {
                throw new SmsException("Unknown method " + className + "." + methodName);
            }

            var root = Load();
            var resourceIds = (string[])inParams["ResourceIDs"];
            Instances(root, "SMS_LastPXEAdvertisement").Where(a => resourceIds.Contains(a["ResourceID"]?.ToString())).ToList().ForEach(a => a.Remove());
            Save(root);
            return new WqlResultObject(this, "__PARAMETERS", new JObject { ["StatusCode"] = 0 });
        }

        internal JObject Load()
        {
            if (_file == null)
            {
                throw new SmsException("Not connected to the SMS Provider.");
            }

            return JObject.Parse(File.ReadAllText(_file));
        }

        internal void Save(JToken root)
        {
            File.WriteAllText(_file, root.ToString());
        }

        // The objects in obj's array property of that name: a class's instances in site.json, or embedded ones.
        internal static IEnumerable<JObject> Instances(JObject obj, string name)
        {
            return (obj.GetValue(name, StringComparison.OrdinalIgnoreCase) as JArray)?.Children<JObject>() ?? Enumerable.Empty<JObject>();
        }
    }

    public class WqlQueryProcessor
    {
        private readonly WqlConnectionManager _connection;

        internal WqlQueryProcessor(WqlConnectionManager connection)
        {
            _connection = connection;
        }

        // SELECT * FROM Class [WHERE Prop = 'v' | UPPER(Prop) = 'V' | Prop Like 'v%'], with WQL's \\ and \' escapes.
        public IResultObject ExecuteQuery(string query)
        {
            // Any other WQL form, such as a column list, AND or a second condition, throws
            // SmsQueryException here, though the real provider accepts it.
            var m = Regex.Match(query, @"^\s*SELECT \* FROM (\w+)(?:\s+WHERE\s+(?:UPPER\((\w+)\)|(\w+))\s*(=|Like)\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new SmsQueryException("Invalid query: " + query);
            }

            var property = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            var pattern = Regex.Escape(Regex.Replace(m.Groups[5].Value, @"\\(.)", "$1"));
            if (!m.Groups[4].Value.Equals("=", StringComparison.Ordinal))
            {
                pattern = pattern.Replace("%", ".*").Replace("_", ".");
            }

            return new WqlQueryResultsObject(_connection, WqlConnectionManager.Instances(_connection.Load(), m.Groups[1].Value)
                .Where(o => !m.Groups[4].Success || Regex.IsMatch(o.GetValue(property, StringComparison.OrdinalIgnoreCase)?.ToString() ?? string.Empty, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                .Select(o => new WqlResultObject(_connection, m.Groups[1].Value, o)).ToList());
        }
    }

    public class WqlResultObject : IResultObject
    {
        internal WqlResultObject(WqlConnectionManager connection, string className, JObject obj) : base(connection, className, obj)
        {
        }

        // Instances come whole from site.json: there are no lazy properties left to load.
        public void Get()
        {
        }

        public IEnumerable<WqlResultObject> GetArrayItems(string name)
        {
            return WqlConnectionManager.Instances(Obj, name).Select(o => new WqlResultObject(Connection, null, o));
        }

        public IResultObject ExecuteMethod(string methodName, Dictionary<string, object> inParams)
        {
            var rules = Obj["CollectionRules"] as JArray ?? (JArray)(Obj["CollectionRules"] = new JArray());
            switch (ObjectClass + "." + methodName)
            {
                case "SMS_Collection.AddMembershipRule":
                    rules.Add(((IResultObject)inParams["collectionRule"]).Obj.DeepClone());
                    break;
                case "SMS_Collection.DeleteMembershipRule":
                    var resourceId = ((IResultObject)inParams["collectionRule"])["ResourceID"].StringValue;
                    rules.Where(r => (string)r["__CLASS"] == "SMS_CollectionRuleDirect" && r["ResourceID"]?.ToString() == resourceId).ToList().ForEach(r => r.Remove());
                    break;
                case "SMS_Collection.RequestRefresh":
                    // RequestRefresh only stamps LastRefreshRequest with the local time, whereas
                    // the real method asks the site to re-evaluate the collection's membership.
                    Obj["LastRefreshRequest"] = DateTime.Now;
                    break;
                default:
                    throw new SmsException("Unknown method " + ObjectClass + "." + methodName);
            }

            Connection.Save(Obj.Root);
            return new WqlResultObject(Connection, "__PARAMETERS", new JObject { ["ReturnValue"] = 0 });
        }
    }

    public class WqlQueryResultsObject : IResultObject
    {
        private readonly List<WqlResultObject> _results;

        internal WqlQueryResultsObject(WqlConnectionManager connection, List<WqlResultObject> results) : base(connection, null, null)
        {
            _results = results;
        }

        public override IEnumerator GetEnumerator()
        {
            return _results.GetEnumerator();
        }
    }
}
