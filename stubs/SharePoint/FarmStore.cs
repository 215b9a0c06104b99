// Stand-in for the SharePoint server: the farm's content (servers, web applications, site
// collections with their webs, users, features, ...) lives in one XML file whose path comes
// from SHAREPOINT_FARM. Objects read it when they are created and write it back on Update().
// <Farm>
//   <Server Name="SP01"><ServiceInstance Service="WebService"/></Server>
//   <WebApplication Name="SharePoint - 80">
//     <Site Url="http://localhost:8080">
//       <Feature Id="..."/>
//       <User Login="CONTOSO\alice" Name="Alice" Email="alice@contoso.local" IsSiteAdmin="true"/>
//       <Web Title="Home"/>
//     </Site>
//   </WebApplication>
// </Farm>
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    internal static class FarmStore
    {
        public static string FilePath { get { return Environment.GetEnvironmentVariable("SHAREPOINT_FARM"); } }

        static XDocument cached;
        static string cachedPath;
        static DateTime cachedTime;

        /// <summary>
        /// Reads the farm; an unset or missing file throws, as a server outside a farm does. Within a
        /// process all objects share one document until another process writes the file.
        /// </summary>
        public static XDocument Load()
        {
            string path = FilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new InvalidOperationException("The local farm is not accessible (SHAREPOINT_FARM).");
            lock (typeof(FarmStore))
            {
                DateTime time = File.GetLastWriteTimeUtc(path);
                if (cached == null || cachedPath != path || cachedTime != time)
                {
                    cached = XDocument.Load(path);
                    cached.AddAnnotation(path);
                    cachedPath = path;
                    cachedTime = time;
                }
                return cached;
            }
        }

        /// <summary>Writes the document back to the file it came from, in one step, so readers never see half of it.</summary>
        public static void Save(XNode node)
        {
            lock (typeof(FarmStore))
            {
                string path = node.Document.Annotation<string>() ?? FilePath, temporary = path + "." + Guid.NewGuid().ToString("N");
                node.Document.Save(temporary);
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
                if (node.Document == cached) cachedTime = File.GetLastWriteTimeUtc(path);
            }
        }

        public static string Attr(XElement e, string name) { return (string)e.Attribute(name); }

        /// <summary>The object's Id attribute, or an ID made from the text that names it.</summary>
        public static Guid IdOf(XElement e, string name)
        {
            return e.Attribute("Id") != null ? new Guid(Attr(e, "Id")) : new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(name)));
        }
    }
}

namespace Microsoft.SharePoint
{
    public abstract class SPBaseCollection<T> : IEnumerable<T>
    {
        protected readonly List<T> items;

        protected SPBaseCollection(IEnumerable<T> items) { this.items = new List<T>(items); }

        public int Count { get { return items.Count; } }
        public T this[int index] { get { return items[index]; } }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }
}
