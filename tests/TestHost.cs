using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Points the stand-ins at copies of the tests' data and runs programs with their output captured.</summary>
    static class TestHost
    {
        public static string Data(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name); }

        /// <summary>Copies the test farm and directory to a fresh folder and points the stand-ins at them.</summary>
        public static string UseFreshData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string f in new[] { "farm.xml", "directory.xml" }) File.Copy(Data(f), Path.Combine(dir, f));
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", Path.Combine(dir, "farm.xml"));
            Environment.SetEnvironmentVariable("DIRECTORY_FILE", Path.Combine(dir, "directory.xml"));
            return dir;
        }

        public static string Run(Type program, params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new object[] { args }); }
            finally { Console.SetOut(old); }
            return output.ToString();
        }
    }
}
