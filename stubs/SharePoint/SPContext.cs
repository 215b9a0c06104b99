// Stand-in for SharePoint's request context (Microsoft.SharePoint.SPContext) and for the request
// module with the web server's Windows authentication: the site collection and web come from the
// request URL, the current user from the request's HTTP Basic user name (a DOMAIN\name login of
// the site collection; the password is not checked, as SharePoint trusts Windows authentication).
using System;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        SPContext(HttpContext http)
        {
            Site = new SPSite(RequestUrl(http));
            Web = Site.OpenWeb();
            Web.CurrentUser = Web.SiteUsers.FirstOrDefault(u => u.LoginName == http.User.Identity.Name);
            FormContext = new SPFormContext(http.Request.QueryString["ControlMode"]);
        }

        /// <summary>The context of the current web request (null outside one).</summary>
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null) http.Items[typeof(SPContext)] = context = new SPContext(http);
                return context;
            }
        }

        /// <summary>The URL as the client asked for it (before the module's rewrite), without the query.</summary>
        internal static string RequestUrl(HttpContext http) { return new Uri(http.Request.Url, http.Request.RawUrl).GetLeftPart(UriPartial.Path); }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPFeatureCollection SiteFeatures { get { return Site.Features; } }
        public SPFormContext FormContext { get; private set; }
    }

    public class SPFormContext
    {
        /// <summary>The mode the request asks for (ControlMode=Edit or New); Display when it names none.</summary>
        internal SPFormContext(string controlMode)
        {
            SPControlMode mode;
            FormMode = Enum.TryParse(controlMode, true, out mode) ? mode : SPControlMode.Display;
        }

        public SPControlMode FormMode { get; private set; }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode { Display = 1, Edit = 2, New = 3 }
}

namespace Microsoft.SharePoint.ApplicationRuntime
{
    /// <summary>Asks for Basic authentication, takes a login of the site collection as the user, and
    /// serves a site collection's URLs (/sites/hr/...) from the one site folder.</summary>
    public class SPRequestModule : IHttpModule
    {
        public void Init(HttpApplication app)
        {
            app.AuthenticateRequest += (s, e) => Authenticate(app.Context);
            app.PreRequestHandlerExecute += (s, e) => KeepClientPath(app.Context);
        }

        /// <summary>Mono's form posts to the rewritten path whatever RewritePath is told, so a page's form
        /// gets the URL the client asked for (/sites/hr/...).</summary>
        static void KeepClientPath(HttpContext http)
        {
            var page = http.Handler as System.Web.UI.Page;
            string url = http.Request.RawUrl;
            if (page != null && url.Split('?')[0] != http.Request.Path)
                page.PreRenderComplete += (s, e) => { if (page.Form != null) page.Form.Attributes["action"] = url; };
        }

        static void Authenticate(HttpContext http)
        {
            SPSite site;
            try { site = new SPSite(SPContext.RequestUrl(http)); }
            catch (System.IO.FileNotFoundException) { Refuse(http, 404, null); return; }
            string header = http.Request.Headers["Authorization"] ?? "";
            string login = header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(':')[0] : null;
            SPUser user = login == null ? null : site.RootWeb.SiteUsers.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
            if (user == null) { Refuse(http, 401, "Basic realm=\"SharePoint\""); return; }
            http.User = new GenericPrincipal(new GenericIdentity(user.LoginName, "Basic"), new string[0]);
            string rest = http.Request.Path.Substring(new Uri(site.Url).AbsolutePath.TrimEnd('/').Length);
            if (rest.Trim('/') == "") rest = "/default.aspx";
            if (rest != http.Request.Path) http.RewritePath(rest, null, http.Request.QueryString.ToString(), false);
        }

        static void Refuse(HttpContext http, int status, string authenticate)
        {
            http.Response.StatusCode = status;
            if (authenticate != null) http.Response.AddHeader("WWW-Authenticate", authenticate);
            http.ApplicationInstance.CompleteRequest();
        }

        public void Dispose() { }
    }
}
