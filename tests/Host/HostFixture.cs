using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Tests.Host
{
    /// <summary>The host example (example/start) on a fresh run folder and free ports, shared by the tests
    /// of the "Host" collection and stopped at their end.</summary>
    public class HostFixture : IDisposable
    {
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public readonly string Run = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        readonly int port = FreePort();
        /// <summary>The port of the host's SMTP server (its mails go to Run/mail.log).</summary>
        public readonly int SmtpPort = FreePort();

        public HostFixture() : this("004") { }

        /// <summary>The host with 002 and that part (003 or 004) deployed.</summary>
        protected HostFixture(string part)
        {
            Script(part, Run);
            for (DateTime until = DateTime.Now.AddSeconds(60); Get("/", null).Status != 401; Thread.Sleep(500))
                if (DateTime.Now > until)
                {
                    Script("stop", Run);
                    throw new TimeoutException("The host does not answer; see " + Run);
                }
        }

        public string FarmFile { get { return Path.Combine(Run, "farm.xml"); } }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            finally { listener.Stop(); }
        }

        void Script(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "example/start") + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["SMTP_PORT"] = SmtpPort.ToString();
            using (Process p = Process.Start(start))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        /// <summary>Sends the request as the user (Basic authentication, any password; null: none) with the form fields, if any (a POST).</summary>
        public Response Get(string path, string user, string form = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            request.Timeout = 120000;
            request.AllowAutoRedirect = false;   // the farm's URLs name port 8080, not the host's
            if (user != null) request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x"));
            if (form != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (StreamWriter body = new StreamWriter(request.GetRequestStream())) body.Write(form);
            }
            try { return Response.Of((HttpWebResponse)request.GetResponse()); }
            catch (WebException e) when (e.Response != null) { return Response.Of((HttpWebResponse)e.Response); }
            catch (WebException) { return new Response(); }
        }

        /// <summary>Activates a feature on the site collection at that path ("" the root) through the features page, unless it is active.</summary>
        public void Activate(string site, string user, string feature)
        {
            string page = site + "/_layouts/15/ManageFeatures.aspx";
            if (!Get(page, user).Body.Contains("\"deactivate\" value=\"" + feature)) Get(page, user, "activate=" + feature);
        }

        /// <summary>The root web of the site collection at that path, as the farm file holds it now.</summary>
        public XElement RootWeb(string site) { return XDocument.Load(FarmFile).Descendants("Site").Single(s => (string)s.Attribute("Url") == "http://localhost:8080" + site).Element("Web"); }

        /// <summary>A list of that root web, null when it has none.</summary>
        public XElement List(string site, string title) { return RootWeb(site).Elements("List").SingleOrDefault(l => (string)l.Attribute("Title") == title); }

        /// <summary>The value of an attribute of an HTML tag, null when the tag has none.</summary>
        public static string Attr(string tag, string name)
        {
            Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        /// <summary>Posts the page's form back as a browser does (to its action), with its fields as shown changed by "name=value" ones.</summary>
        public Response Post(string path, string user, params string[] changes)
        {
            string page = Get(path, user).Body;
            var fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(page, "<input([^>]*)>"))
            {
                string name = Attr(m.Value, "name"), type = Attr(m.Value, "type");
                if (name != null && type != "submit" && (type != "checkbox" && type != "radio" || m.Value.Contains("checked")))
                    fields[name] = Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : "");
            }
            foreach (Match m in Regex.Matches(page, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>\r?\n?(.*?)</textarea>", RegexOptions.Singleline))
                fields[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
            foreach (string change in changes) fields[change.Split('=')[0]] = change.Substring(change.IndexOf('=') + 1);
            string action = new Uri(new Uri("http://host" + path), Attr(Regex.Match(page, "<form[^>]*>").Value, "action") ?? "").PathAndQuery;
            return Get(action, user, string.Join("&", fields.Select(f => WebUtility.UrlEncode(f.Key) + "=" + WebUtility.UrlEncode(f.Value))));
        }

        public void Dispose()
        {
            Script("stop", Run);
            try { Directory.Delete(Run, true); } catch (IOException) { }   // a server may still be closing its log
        }

        public class Response
        {
            public int Status;
            public string Body = "";

            internal static Response Of(HttpWebResponse r)
            {
                using (r) using (StreamReader reader = new StreamReader(r.GetResponseStream()))
                    return new Response { Status = (int)r.StatusCode, Body = reader.ReadToEnd() };
            }
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
