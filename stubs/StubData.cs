// Where the stand-ins keep their data: the folder named by STUB_DATA, else the working directory.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    internal static class StubData
    {
        public static string PathOf(string fileName)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA") ?? Directory.GetCurrentDirectory(), fileName);
        }

        // The name under which obj holds a property, whatever its case, else the name as given.
        public static string NameIn(JObject obj, string name)
        {
            return obj.Properties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name ?? name;
        }
    }
}
