// Where the stand-ins keep their data: the folder named by STUB_DATA, else the working directory.
using System;
using System.IO;

namespace Stubs
{
    internal static class StubData
    {
        public static string PathOf(string fileName)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA") ?? Directory.GetCurrentDirectory(), fileName);
        }
    }
}
