// Stand-in for the directory schema (System.DirectoryServices.ActiveDirectory): the classes and
// their attributes live in the directory file's <Schema> element:
// <Schema><Class name="user"><Attribute name="department" syntax="CaseIgnoreString" singleValued="true"/></Class></Schema>
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum ActiveDirectorySyntax { CaseExactString, CaseIgnoreString, NumericString, DirectoryString, OctetString, SecurityDescriptor, Int, Int64, Bool, GeneralizedTime, UtcTime, DN, Sid }

    public class ActiveDirectorySchema : IDisposable
    {
        readonly XElement schema;

        ActiveDirectorySchema(XElement schema) { this.schema = schema; }

        /// <summary>The forest's schema, read with the context's account (a wrong one throws, as a bind does).</summary>
        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            XDocument doc = DirectoryStore.Load();
            if (context.UserName != null && !DirectoryStore.CheckCredentials(doc, context.UserName, context.Password))
                throw new System.Security.Authentication.AuthenticationException("The user name or password is incorrect.");
            return new ActiveDirectorySchema(doc.Root.Element("Schema") ?? new XElement("Schema"));
        }

        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            XElement c = schema.Elements("Class").FirstOrDefault(e => DirectoryStore.Same((string)e.Attribute("name"), ldapDisplayName));
            if (c == null) throw new ActiveDirectoryObjectNotFoundException("The class could not be found in the schema: " + ldapDisplayName);
            return new ActiveDirectorySchemaClass(c);
        }

        public void Dispose() { }
    }

    public class ActiveDirectorySchemaClass : IDisposable
    {
        readonly XElement element;

        internal ActiveDirectorySchemaClass(XElement element) { this.element = element; }

        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllProperties()
        {
            // Lists only the Attribute elements under this class, unlike .NET, where the result
            // also holds properties inherited from superclasses and auxiliary classes.
            return new ReadOnlyActiveDirectorySchemaPropertyCollection(element.Elements("Attribute").Select(a => new ActiveDirectorySchemaProperty(a)).ToList());
        }

        public void Dispose() { }
    }

    public class ActiveDirectorySchemaProperty : IDisposable
    {
        readonly XElement element;

        internal ActiveDirectorySchemaProperty(XElement element) { this.element = element; }

        public string Name { get { return (string)element.Attribute("name"); } }
        public bool IsSingleValued { get { return (bool?)element.Attribute("singleValued") ?? false; } }
        public ActiveDirectorySyntax Syntax { get { return (ActiveDirectorySyntax)Enum.Parse(typeof(ActiveDirectorySyntax), (string)element.Attribute("syntax")); } }

        public void Dispose() { }
    }

    public class ReadOnlyActiveDirectorySchemaPropertyCollection : IEnumerable
    {
        readonly List<ActiveDirectorySchemaProperty> properties;

        internal ReadOnlyActiveDirectorySchemaPropertyCollection(List<ActiveDirectorySchemaProperty> properties) { this.properties = properties; }

        public int Count { get { return properties.Count; } }
        public IEnumerator GetEnumerator() { return properties.GetEnumerator(); }
    }
}
