using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelreTia.Algorithms;
using BelreTia.LicenseCalc;
using Xunit;

namespace Tests.LicenseCalc
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs before each test, because tests here rewrite the directory file and set
        /// SHAREPOINT_FARM.
        /// </summary>
        public ProgramTests() { TestHost.UseFreshData(); }

        static string Run(params string[] args) { return TestHost.Run(typeof(Program), args); }

        [Fact]
        public void NoArgumentsPrintsBannerAndSyntax()
        {
            string output = Run();
            Assert.StartsWith("HarePoint License Calculator v", output);
            Assert.Contains("TalriDex.exe -urls <site_coll_url_1>", output);
        }

        [Fact]
        public void UrlsCountsUniqueActiveUsersAndReportsMissingSites()
        {
            // Two existing site collections and one that does not exist.
            string output = Run("-urls", "http://test", "http://test/sites/b", "http://missing");
            Assert.Contains("You have 2 servers.", output);
            // ann (twice, once as a claim), kim, plain@mail; the disabled, system and unknown-domain ones are left out.
            Assert.Contains("Count users in http://test ... site collection contains 4 users.", output);
            Assert.Contains("Count users in http://missing ... site collection does not exist or you have no permissions.", output);
            // ann counts once across both sites, so the total stays 4.
            Assert.Contains("Specified site collection(s) contain total 4 unique users.", output);
        }

        [Fact]
        public void FileReadsUrlsAndReportsMissingArguments()
        {
            string list = Path.GetTempFileName();
            // A blank line in the list and the reversed order must still give the same total as
            // -urls.
            File.WriteAllText(list, "http://test/sites/b\n\nhttp://test\n");
            Assert.Contains("contain total 4 unique users.", Run("-file", list));
            Assert.Contains("Error: file name is not specified", Run("-file"));
            Assert.Contains("Error: file /no/such/file does not exist", Run("-file", "/no/such/file"));
        }

        [Fact]
        public void AutoCountsSitesWithTheFeature()
        {
            string output = Run("-auto");
            Assert.DoesNotContain("http://test/sites/b", output);
            Assert.Contains("where the product is installed contain total 3 unique users.", output);
        }

        [Fact]
        public void InvalidArgumentIsRefused()
        {
            Assert.Contains("Error: invalid argument specified.", Run("-what"));
        }

        [Fact]
        public void MissingFarmIsReported()
        {
            // The variable is process-wide, so every later Run in this test reads it.
            System.Environment.SetEnvironmentVariable("SHAREPOINT_FARM", "/no/such/farm.xml");
            Assert.Contains("You have not access to the local farm.", Run("-auto"));
        }

        static int[] Drain(Heap<int> heap)
        {
            List<int> order = new List<int>();
            // Index 1 is the top: Remove(1) after Top() drains in ascending order.
            while (heap.Size > 0) { order.Add(heap.Top()); heap.Remove(1); }
            return order.ToArray();
        }

        [Fact]
        public void HeapGivesTheSmallestFirstAfterAddsAndRemoves()
        {
            Heap<int> built = new Heap<int>(new[] { 9, 4, 7, 1, 8, 2 });
            Assert.Equal(new[] { 1, 2, 4, 7, 8, 9 }, Drain(built));

            Heap<int> added = new Heap<int>(7);
            foreach (int i in new[] { 5, 9, 4, 7, 1, 8, 2 }) added.Add(i);
            // Takes out an inner slot. Which value goes is not checked, only that the six left
            // still come out in order.
            added.Remove(5);
            int[] rest = Drain(added);
            Assert.Equal(6, rest.Length);
            Assert.Equal(rest.OrderBy(x => x), rest);
        }

        [Fact]
        public void MergeCountsNamesEqualButForCaseOnce()
        {
            var lists = new List<List<string>> { new List<string> { "b", "a" }, new List<string> { "B", "c" }, new List<string> { "A" } };
            // "a"/"A" and "b"/"B" count once each: a, b and c give 3.
            Assert.Equal(3, Algo.NumberOfUniqueStrings(lists));
            // a list read to its end orders before one that still has an element
            var used = new ComparableList<string>(new List<string> { "a" }) { Position = 1 };
            var next = new ComparableList<string>(new List<string> { "b" });
            Assert.Equal(-1, used.CompareTo(next));
            Assert.Equal(1, next.CompareTo(used));
        }

        [Fact]
        public void DisabledDomainAndMachineUsersAreLeftOut()
        {
            Assert.Contains("http://test/sites/b ... site collection contains 2 users.", Run("-urls", "http://test/sites/b"));
            string directory = System.Environment.GetEnvironmentVariable("DIRECTORY_FILE");
            // In userAccountControl, 66050 is 512 + 2 + 65536; bit 2 disables ben, so the site is
            // left with 1 user.
            File.WriteAllText(directory, File.ReadAllText(directory).Replace("\"ben\" userAccountControl=\"512\"", "\"ben\" userAccountControl=\"66050\""));
            Assert.Contains("http://test/sites/b ... site collection contains 1 user.", Run("-urls", "http://test/sites/b"));
        }
    }
}
