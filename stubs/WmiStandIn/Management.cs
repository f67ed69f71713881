// Stand-in for System.Management (WMI), which Mono leaves unimplemented. The WMI repository is an XML file named by
// the environment variable WMI_STANDIN_FILE (none: an empty repository, as on a host without the SQL Server and
// IIS providers):
//   <Wmi><Namespace path="root\WebAdministration"><Instance class="Site"><Name>Default Web Site</Name></Instance></Namespace></Wmi>
// A property is a child element (an array of objects: its elements); Put() writes an instance back to the file.
// Queries: "select * from Class [where Prop = 'text' and Prop = 1 ...]".
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ObjectGetOptions { }

	public class ManagementPath
	{
		public ManagementPath(string path) { Path = path; }
		public string Path { get; set; }
	}

	public class ManagementScope
	{
		public ManagementScope() : this("root\\cimv2") { }
		public ManagementScope(string path) { Path = new ManagementPath(path); }
		public ManagementPath Path { get; set; }
	}

	public class ObjectQuery
	{
		public ObjectQuery(string query) { QueryString = query; }
		public string QueryString { get; set; }
	}

	public class ManagementBaseObject
	{
		protected readonly Dictionary<string, object> m_props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		internal string ClassName;

		public object this[string name]
		{
			// A property the object lacks gives null in this stub, unlike System.Management, which
			// throws a ManagementException.
			get { object v; return m_props.TryGetValue(name, out v) ? v : null; }
			set { m_props[name] = value; }
		}

		internal void write(XmlElement el)
		{
			el.SetAttribute("class", ClassName);
			foreach (KeyValuePair<string, object> p in m_props)
			{
				XmlElement pe = (XmlElement)(el[p.Key] ?? el.AppendChild(el.OwnerDocument.CreateElement(p.Key)));
				pe.RemoveAll();
				if (p.Value is ManagementBaseObject[])
					foreach (ManagementBaseObject o in (ManagementBaseObject[])p.Value)
						o.write((XmlElement)pe.AppendChild(el.OwnerDocument.CreateElement(o.ClassName)));
				else
					pe.InnerText = Convert.ToString(p.Value);
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		XmlElement m_el;

		internal ManagementObject(XmlElement el)
		{
			m_el = el;
			ClassName = el.GetAttribute("class");
			foreach (XmlElement p in el.ChildNodes.OfType<XmlElement>())
				m_props[p.Name] = p.InnerText;
		}

		protected internal ManagementObject() { }

		public void Put()
		{
			lock (Repository.Lock)
			{
				write(m_el);
				m_el.OwnerDocument.Save(Repository.File);
			}
		}
	}

	public class ManagementClass : ManagementObject
	{
		readonly string m_ns;

		/// <summary>"\\root\\ns:Class": a new object of the class.</summary>
		public ManagementClass(string path)
		{
			int colon = path.LastIndexOf(':');
			m_ns = path.Substring(0, Math.Max(colon, 0));
			ClassName = path.Substring(colon + 1);
		}

		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
		{
			m_ns = scope.Path.Path;
			ClassName = path.Path;
		}

		public ManagementObjectCollection GetInstances()
		{
			return Repository.Query(m_ns, ClassName, new List<string[]>());
		}

		/// <summary>A new instance of the class, not yet in the repository.</summary>
		public ManagementObject CreateInstance()
		{
			return new ManagementObject { ClassName = ClassName };
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		readonly List<ManagementObject> m_items;
		internal ManagementObjectCollection(List<ManagementObject> items) { m_items = items; }
		public int Count { get { return m_items.Count; } }
		public IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
	}

	public class ManagementObjectSearcher
	{
		static readonly Regex s_query = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		static readonly Regex s_term = new Regex(@"^\s*(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|(\S+))\s*$");
		readonly string m_ns, m_query;

		public ManagementObjectSearcher(string scope, string query)
		{
			m_ns = scope;
			m_query = query;
		}

		public ManagementObjectCollection Get()
		{
			Match m = s_query.Match(m_query);
			if (!m.Success)
				throw new ManagementException("Invalid query");
			var terms = new List<string[]>();
			if (m.Groups[2].Success)
				foreach (string t in Regex.Split(m.Groups[2].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
				{
					Match tm = s_term.Match(t);
					if (!tm.Success)
						throw new ManagementException("Invalid query");
					terms.Add(new[] { tm.Groups[1].Value, tm.Groups[2].Success ? Regex.Unescape(tm.Groups[2].Value) : tm.Groups[3].Value });
				}
			return Repository.Query(m_ns, m.Groups[1].Value, terms);
		}
	}

	static class Repository
	{
		internal static readonly object Lock = new object();
		internal static string File { get { return Environment.GetEnvironmentVariable("WMI_STANDIN_FILE"); } }

		internal static ManagementObjectCollection Query(string ns, string className, List<string[]> terms)
		{
			var found = new List<ManagementObject>();
			lock (Lock)
			{
				if (string.IsNullOrEmpty(File) || !System.IO.File.Exists(File))
					return new ManagementObjectCollection(found);
				var doc = new XmlDocument();
				doc.Load(File);
				foreach (XmlElement n in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
					if (string.Equals(n.GetAttribute("path").Trim('\\'), ns.Trim('\\'), StringComparison.OrdinalIgnoreCase))
						foreach (XmlElement i in n.ChildNodes.OfType<XmlElement>())
							if (string.Equals(i.GetAttribute("class"), className, StringComparison.OrdinalIgnoreCase)
								&& terms.All(t => i[t[0]] != null && i[t[0]].InnerText == t[1]))
								found.Add(new ManagementObject(i));
			}
			return new ManagementObjectCollection(found);
		}
	}
}
