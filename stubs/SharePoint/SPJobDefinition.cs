// Stand-in for SharePoint timer jobs: Ensure records a job (its type and schedule) under its web
// application in the farm; the stand-in's timer command (stubs/Timer) runs a recorded job's Execute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType { None, ContentDatabase, Job }

    public abstract class SPSchedule { }

    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int EndHour { get; set; }
        public override string ToString() { return string.Format("daily between {0}:00 and {1}:00", BeginHour, EndHour); }
    }

    public class SPHourlySchedule : SPSchedule
    {
        public int BeginMinute { get; set; }
        public int EndMinute { get; set; }
        public override string ToString() { return string.Format("hourly between minute {0} and {1}", BeginMinute, EndMinute); }
    }

    public class SPJobDefinition
    {
        XElement record;

        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Parent = webApplication;
        }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
        {
            Name = name;
            Parent = service;
        }

        public string Name { get; set; }
        public object Parent { get; private set; }
        public SPSchedule Schedule { get; set; }

        public virtual void Execute(Guid targetInstanceId) { }

        /// <summary>Removes the job's record from the farm.</summary>
        public void Delete()
        {
            XElement owner = record.Parent;
            record.Remove();
            FarmStore.Save(owner);
        }

        /// <summary>The recorded job: an instance of its type, as the timer service makes it.</summary>
        internal static SPJobDefinition FromRecord(SPWebApplication webApplication, XElement record)
        {
            var job = (SPJobDefinition)Activator.CreateInstance(Type.GetType(FarmStore.Attr(record, "Type"), true), true);
            job.Name = FarmStore.Attr(record, "Name");
            job.Parent = webApplication;
            job.record = record;
            return job;
        }
    }

    public class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        readonly SPWebApplication webApplication;

        internal SPJobDefinitionCollection(SPWebApplication webApplication) { this.webApplication = webApplication; }

        List<SPJobDefinition> Jobs { get { return webApplication.Element.Elements("JobDefinition").Select(r => SPJobDefinition.FromRecord(webApplication, r)).ToList(); } }

        /// <summary>Records the job (its name, type and schedule), replacing a record of the same name.</summary>
        public void Ensure(SPJobDefinition job)
        {
            webApplication.Element.Elements("JobDefinition").Where(r => FarmStore.Attr(r, "Name") == job.Name).Remove();
            Type type = job.GetType();
            webApplication.Element.Add(new XElement("JobDefinition", new XAttribute("Name", job.Name),
                new XAttribute("Type", type.FullName + ", " + type.Assembly.GetName().Name), new XAttribute("Schedule", Convert.ToString(job.Schedule))));
            FarmStore.Save(webApplication.Element);
        }

        public IEnumerator<SPJobDefinition> GetEnumerator() { return Jobs.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
