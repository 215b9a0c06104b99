// Stand-in for Microsoft.SharePoint.Administration: the farm's servers, services and web applications.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPPersistedObject
    {
        internal readonly XElement Element;

        internal SPPersistedObject(XElement element) { Element = element; }

        public virtual string Name { get { return FarmStore.Attr(Element, "Name") ?? ""; } }
    }

    public sealed class SPFarm : SPPersistedObject
    {
        SPFarm(XElement root) : base(root) { }

        public static SPFarm Local { get { return new SPFarm(FarmStore.Load().Root); } }

        public SPServerCollection Servers { get { return new SPServerCollection(Element.Elements("Server").Select(s => new SPServer(this, s))); } }

        /// <summary>The web service that holds the web applications, and a service for each other kind of instance the servers run.</summary>
        public SPServiceCollection Services
        {
            get
            {
                IEnumerable<SPService> others = Element.Elements("Server").Elements("ServiceInstance").Select(i => FarmStore.Attr(i, "Service"))
                    .Where(n => n != SPWebService.ServiceName).Distinct().Select(n => new SPService(this, n));
                return new SPServiceCollection(new SPService[] { new SPWebService(this) }.Concat(others));
            }
        }

        public SPSolutionCollection Solutions { get { return new SPSolutionCollection(Element.Elements("Solution").Select(e => new SPSolution(e))); } }

        public SPFeatureDefinitionCollection FeatureDefinitions { get { return new SPFeatureDefinitionCollection(SPFeatureDefinition.All()); } }

        internal SPService GetService(string name) { return name == SPWebService.ServiceName ? new SPWebService(this) : new SPService(this, name); }
    }

    public sealed class SPServer : SPPersistedObject
    {
        readonly SPFarm farm;

        internal SPServer(SPFarm farm, XElement element) : base(element) { this.farm = farm; }

        public SPServiceInstanceCollection ServiceInstances
        {
            get { return new SPServiceInstanceCollection(Element.Elements("ServiceInstance").Select(i => new SPServiceInstance(farm.GetService(FarmStore.Attr(i, "Service"))))); }
        }
    }

    public class SPServiceInstance
    {
        internal SPServiceInstance(SPService service) { Service = service; }

        public SPService Service { get; private set; }
    }

    public class SPService
    {
        internal readonly SPFarm Farm;
        readonly string name;

        internal SPService(SPFarm farm, string name)
        {
            Farm = farm;
            this.name = name;
        }

        public string Name { get { return name; } }
    }

    public sealed class SPWebService : SPService
    {
        internal const string ServiceName = "WebService";

        /// <summary>
        /// SharePoint also reaches this service through SPWebService.ContentService, which this
        /// stub lacks; here it comes only from the farm's Services.
        /// </summary>
        internal SPWebService(SPFarm farm) : base(farm, ServiceName) { }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(Farm.Element.Elements("WebApplication").Select(w => new SPWebApplication(w))); }
        }
    }

    public class SPWebApplication : SPPersistedObject
    {
        internal SPWebApplication(XElement element) : base(element) { }

        public SPSiteCollection Sites { get { return new SPSiteCollection(Element.Elements("Site").Select(s => new SPSite(s))); } }

        public SPJobDefinitionCollection JobDefinitions { get { return new SPJobDefinitionCollection(this); } }

        /// <summary>The outgoing mail server (the OutboundMailServer attribute), null when none is set.</summary>
        public SPOutboundMailServiceInstance OutboundMailServiceInstance
        {
            get { return FarmStore.Attr(Element, "OutboundMailServer") == null ? null : new SPOutboundMailServiceInstance(FarmStore.Attr(Element, "OutboundMailServer")); }
        }

        public string OutboundMailSenderAddress { get { return FarmStore.Attr(Element, "OutboundMailSenderAddress"); } }
        public string OutboundMailReplyToAddress { get { return FarmStore.Attr(Element, "OutboundMailReplyToAddress"); } }
    }

    public class SPOutboundMailServiceInstance
    {
        internal SPOutboundMailServiceInstance(string address) { Server = new SPOutboundMailServer(address); }

        public SPOutboundMailServer Server { get; private set; }
    }

    public class SPOutboundMailServer
    {
        internal SPOutboundMailServer(string address) { Address = address; }

        public string Address { get; private set; }
    }

    /// <summary>A farm solution (a Solution element) and the servers it is deployed to (its DeployedServer elements).</summary>
    public class SPSolution : SPPersistedObject
    {
        internal SPSolution(XElement element) : base(element) { }

        public SPServerCollection DeployedServers
        {
            get { return new SPServerCollection(Element.Elements("DeployedServer").Select(d => new SPServer(null, Element.Document.Root.Elements("Server").First(s => FarmStore.Attr(s, "Name") == FarmStore.Attr(d, "Name"))))); }
        }
    }

    public class SPSolutionCollection : SPBaseCollection<SPSolution>
    {
        internal SPSolutionCollection(IEnumerable<SPSolution> i) : base(i) { }

        public SPSolution this[string name] { get { return items.FirstOrDefault(s => s.Name == name); } }
    }

    public class SPServerCollection : SPBaseCollection<SPServer> { internal SPServerCollection(IEnumerable<SPServer> i) : base(i) { } }
    public class SPServiceCollection : SPBaseCollection<SPService> { internal SPServiceCollection(IEnumerable<SPService> i) : base(i) { } }
    public class SPServiceInstanceCollection : SPBaseCollection<SPServiceInstance> { internal SPServiceInstanceCollection(IEnumerable<SPServiceInstance> i) : base(i) { } }
    public class SPWebApplicationCollection : SPBaseCollection<SPWebApplication> { internal SPWebApplicationCollection(IEnumerable<SPWebApplication> i) : base(i) { } }
    public class SPSiteCollection : SPBaseCollection<SPSite> { internal SPSiteCollection(IEnumerable<SPSite> i) : base(i) { } }
}
