// Stand-in for SharePoint workflows: the associations of a web (its WorkflowAssociation elements)
// and the workflow manager, which records each started run in the farm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Workflow
{
    [Flags]
    public enum SPWorkflowRunOptions { Synchronous = 0, Asynchronous = 1, SynchronousAllowPostpone = 2 }

    public class SPWorkflowAssociation
    {
        internal readonly XElement Element;

        internal SPWorkflowAssociation(XElement element) { Element = element; }

        public string Name { get { return FarmStore.Attr(Element, "Name"); } }
        public bool AllowManual { get { return (bool?)Element.Attribute("AllowManual") ?? true; } }
    }

    public class SPWorkflowAssociationCollection : SPBaseCollection<SPWorkflowAssociation>
    {
        internal SPWorkflowAssociationCollection(IEnumerable<SPWorkflowAssociation> i) : base(i) { }
    }

    public class SPWorkflowManager
    {
        /// <summary>Records the run (a WorkflowRun element under the association, with its event data).</summary>
        public SPWorkflow StartWorkflow(object context, SPWorkflowAssociation association, string eventData, SPWorkflowRunOptions runOptions)
        {
            association.Element.Add(new XElement("WorkflowRun", new XAttribute("Started", DateTime.Now.ToString("o", CultureInfo.InvariantCulture)), eventData));
            FarmStore.Save(association.Element);
            return new SPWorkflow();
        }
    }

    public class SPWorkflow { }
}
