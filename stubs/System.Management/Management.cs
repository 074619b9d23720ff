// Stand-in for Windows Management Instrumentation (WMI), the Windows host's service that
// System.Management talks to; Mono's System.Management only throws NotImplementedException.
// It holds just the members that src/WMIAlririoCheck.cs calls and answers them from a repository
// of instances in the XML file that the environment variable WMI_REPOSITORY names (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class WqlObjectQuery
    {
        public WqlObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly WqlObjectQuery query;

        public ManagementObjectSearcher(WqlObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only a bare Select * from <class> is answered, always from root\cimv2, and any other
            // query throws NotSupportedException, whereas System.Management runs full WQL such as
            // WHERE clauses.
            Match match = Regex.Match(query.QueryString, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new NotSupportedException("Only \"Select * from <class>\" is supported: " + query.QueryString);
            }
            return Repository.Instances(@"root\cimv2", match.Groups[1].Value);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass
    {
        private readonly string scope;
        private readonly string className;

        public ManagementClass(string scope, string className, ObjectGetOptions options)
        {
            this.scope = scope;
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            // A scope such as \\.\ROOT\wmi names the machine first; the repository is this machine's.
            return Repository.Instances(Regex.Replace(scope, @"^\\\\[^\\]*\\", ""), className);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        internal readonly XElement Element;

        internal ManagementBaseObject(XElement element)
        {
            Element = element;
            Properties = new PropertyDataCollection(element);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName]
        {
            get
            {
                return Properties[propertyName].Value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement instance) : base(instance)
        {
        }

        public ManagementPath Path
        {
            get
            {
                IEnumerable<string> keys = Element.Elements("property")
                    .Where(p => (bool?)p.Attribute("key") == true)
                    .Select(p => (string)p.Attribute("name") + "=\"" + p.Value.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"");
                return new ManagementPath(@"\\.\" + (string)Element.Attribute("namespace") + ":" + (string)Element.Attribute("class") + "." + string.Join(",", keys));
            }
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            XElement method = Element.Elements("method").FirstOrDefault(m => Repository.Same((string)m.Attribute("name"), methodName));
            if (method == null)
            {
                throw new ArgumentException("Method not found: " + methodName);
            }
            // The in-parameters are ignored and the method's stored property elements come back as
            // the out-parameters, whereas the real call runs the method on the WMI provider.
            return new ManagementBaseObject(method);
        }
    }

    public class ManagementPath
    {
        private readonly string path;

        internal ManagementPath(string path)
        {
            this.path = path;
        }

        public override string ToString()
        {
            return path;
        }
    }

    public class PropertyDataCollection
    {
        private readonly XElement owner;

        internal PropertyDataCollection(XElement owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                XElement property = owner.Elements("property").FirstOrDefault(p => Repository.Same((string)p.Attribute("name"), propertyName));
                // A missing property gives a PropertyData whose Value is null, unlike
                // System.Management, which throws ManagementException; values are also the
                // element's text as strings, not typed values such as UInt32.
                return new PropertyData(property == null ? null : property.Value);
            }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    internal static class Repository
    {
        internal static ManagementObjectCollection Instances(string wmiNamespace, string className)
        {
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            IEnumerable<XElement> instances = string.IsNullOrEmpty(file) ? Enumerable.Empty<XElement>() : XDocument.Load(file).Root.Elements("instance");
            return new ManagementObjectCollection(instances
                .Where(i => Same((string)i.Attribute("namespace"), wmiNamespace) && Same((string)i.Attribute("class"), className))
                .Select(i => new ManagementObject(i))
                .ToList());
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
