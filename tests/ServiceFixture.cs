/*
 * Shared xUnit fixture that runs one instance of the service against stubbed back ends: it creates
 * a temporary folder, points STUB_DATA and Mono's registry there, records the folder as
 * ScriptFolder, seeds the JSON data and the SQLite site database, and starts a TestService. Tests
 * queue commands as rows in v_StatMsgWithInsStrings, run a poll, and read site.json and
 * directory.json back. TestService makes the service's start and stop hooks callable through Start
 * and Halt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RennoVan.Tests
{
    public class TestService : global::RennoVan.RennoVan
    {
        public void Start() => OnStart(null);

        public void Halt() => OnStop();
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    // One service, started once over a data folder (also its ScriptFolder) that each test resets to the sample data.
    public class ServiceFixture : IDisposable
    {
        public const string Pc1 = "16777220";

        public ServiceFixture()
        {
            Data = Path.Combine(Path.GetTempPath(), "rennovan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("STUB_DATA", Data);
            // Both variables are set before the first Registry access below, so the ScriptFolder
            // key is written under the data folder and the stubs read and write there.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Data, "registry"));
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obnotro\RennoVan").SetValue("ScriptFolder", Data);
            Reset();
            Execute(File.ReadAllText("v_StatMsgWithInsStrings.sql"));
            // This row goes in before the service starts, and Reset never clears the database, so
            // it and every row sent by earlier tests stay in the table for the whole run.
            Send("Custom", "PC1", "sh -c 'echo old > old.txt'");
            Service = new TestService();
            Service.Start();
        }

        public string Data { get; }

        public TestService Service { get; }

        public void Dispose()
        {
            Directory.Delete(Data, true);
        }

        public void Reset()
        {
            // Every MACHINE in the sample site.json becomes this computer's name.
            File.WriteAllText(Path.Combine(Data, "site.json"), File.ReadAllText("site.json").Replace("MACHINE", Environment.MachineName));
            File.Copy("directory.json", Path.Combine(Data, "directory.json"), true);
        }

        public void Insert(string insString5, string insString9 = "RunServerCommand")
        {
            Execute("INSERT INTO v_StatMsgWithInsStrings (MachineName, ResourceID, InsString5, InsString9) VALUES ('PC1', " + Pc1 + ", @s5, @s9)",
                insString5, insString9);
        }

        public void Send(string cmd, string name, string arg)
        {
            // A single command is wrapped in a one-element JSON array: Send("MoveToOU", "PC1",
            // "OU=Servers,...") stores [{"Cmd":"MoveToOU","Name":"PC1","Arg":"OU=Servers,..."}].
            Insert(JsonConvert.SerializeObject(new[] { new { Cmd = cmd, Name = name, Arg = arg } }));
        }

        public void Poll()
        {
            // Wait blocks only until the poll task ends, while queued jobs finish later, which is
            // why tests use WaitFor.
            Service.PollCommandEvents().Wait();
        }

        // Jobs run on the service's own consumer thread: wait for their effect.
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Checks every 50 ms for up to 20 seconds, and false on timeout makes the caller's
            // Assert.True fail.
            while (watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // a file caught while it is written
                }

                Thread.Sleep(50);
            }

            return false;
        }

        public string ReadText(string fileName)
        {
            var path = Path.Combine(Data, fileName);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public JObject Site() => JObject.Parse(File.ReadAllText(Path.Combine(Data, "site.json")));

        public List<string> ResourceIds(string className) => Site()[className].Select(o => o["ResourceID"].ToString()).ToList();

        public List<string> RuleIds(string collectionId) => Collection(collectionId)["CollectionRules"].Select(r => r["ResourceID"].ToString()).ToList();

        public JObject Collection(string collectionId) => (JObject)Site()["SMS_Collection"].Single(c => (string)c["CollectionID"] == collectionId);

        /// <summary>
        /// Gives null when the DN is absent; the key lookup is case-sensitive, unlike the stubs' DN
        /// lookups.
        /// </summary>
        public JObject Entry(string dn) => (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Data, "directory.json")))[dn];

        public List<string> Values(string dn, string attribute)
        {
            var value = Entry(dn).GetValue(attribute, StringComparison.OrdinalIgnoreCase);
            // An absent attribute gives an empty list, an array gives one string per value, and a
            // single value gives a one-item list.
            return value == null ? new List<string>() : value is JArray array ? array.Select(v => v.ToString()).ToList() : new List<string> { value.ToString() };
        }

        private void Execute(string sql, params string[] values)
        {
            using (var con = new SqliteConnection("Data Source=" + Path.Combine(Data, "CM_ABC.db")))
            {
                con.Open();
                using (var cmd = new SqliteCommand(sql, con))
                {
                    // Both parameters are always bound, as null when no value is passed, as for
                    // the schema script.
                    cmd.Parameters.AddWithValue("@s5", values.ElementAtOrDefault(0));
                    cmd.Parameters.AddWithValue("@s9", values.ElementAtOrDefault(1));
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
