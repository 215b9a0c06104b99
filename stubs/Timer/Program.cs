// The SharePoint stand-in's timer service part: runs the Execute of a timer job recorded in the
// farm (SHAREPOINT_FARM), as the timer service does on the job's schedule. Run it from the folder
// that holds the job's assembly (the host's bin folder).
using System;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Timer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: sptimer.exe \"<job name>\"");
                return 2;
            }
            var webApplications = SPFarm.Local.Services.OfType<SPWebService>().SelectMany(s => s.WebApplications);
            var jobs = webApplications.SelectMany(w => w.JobDefinitions).Where(j => j.Name == args[0]).ToList();
            if (jobs.Count == 0)
            {
                Console.WriteLine("No job named \"{0}\" is recorded in the farm.", args[0]);
                return 1;
            }
            foreach (SPJobDefinition job in jobs)
            {
                Console.WriteLine("Running \"{0}\" on {1}...", job.Name, ((SPWebApplication)job.Parent).Name);
                job.Execute(Guid.Empty);
            }
            return 0;
        }
    }
}
