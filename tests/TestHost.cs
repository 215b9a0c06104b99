using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Points the stand-ins at copies of the tests' data and runs programs with their output captured.</summary>
    static class TestHost
    {
        public static string Data(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name); }

        /// <summary>
        /// Copies a test farm and directory (data/ or data/&lt;set&gt;/) to a fresh folder and points the
        /// stand-ins at them and at the parts' feature definitions. In the copies "daysAgo:N" becomes
        /// the directory time of N days ago and "{machine}" this machine's name.
        /// </summary>
        public static string UseFreshData(string set = "")
        {
            string dir = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string f in new[] { "farm.xml", "directory.xml" })
            {
                string text = Regex.Replace(File.ReadAllText(Data(Path.Combine(set, f))), @"daysAgo:([0-9.]+)",
                    m => DateTime.Now.AddDays(-double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToFileTime().ToString(CultureInfo.InvariantCulture));
                File.WriteAllText(Path.Combine(dir, f), text.Replace("{machine}", Environment.MachineName));
            }
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", Path.Combine(dir, "farm.xml"));
            Environment.SetEnvironmentVariable("DIRECTORY_FILE", Path.Combine(dir, "directory.xml"));
            Environment.SetEnvironmentVariable("SHAREPOINT_FEATURES", string.Join(":", new[] { "002_HarePoint", "003_HarePoint", "004_BelreTia" }.Select(p => Path.Combine(RepositoryRoot, p))));
            return dir;
        }

        /// <summary>The checkout's root folder (the one holding Solution.sln).</summary>
        public static string RepositoryRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Solution.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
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
