// Stand-in for WMI (System.Management), for the tests under Mono on Linux, where the framework's
// System.Management throws NotImplementedException. A plain replacement, not the real thing: it
// answers LocalInfoReader's queries from this machine's own facts where Linux has them
// (/proc/meminfo, /sys/class/dmi/id, the network interfaces, the OS version and architecture)
// and returns no object where it has none. It holds only the members that LocalInfoReader calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementException : Exception
	{
		public ManagementException(string message) : base(message)
		{
		}
	}

	public class ObjectQuery
	{
		public ObjectQuery(string query)
		{
			QueryString = query;
		}

		public string QueryString { get; }
	}

	public class SelectQuery : ObjectQuery
	{
		public SelectQuery(string query) : base(query)
		{
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		readonly string query;

		/// <summary>
		/// The scope argument is ignored in this stub and every query runs against the same
		/// built-in classes, unlike System.Management, where the scope names the WMI namespace that
		/// the query runs in.
		/// </summary>
		public ManagementObjectSearcher(string scope, string query)
		{
			this.query = query;
		}

		public ManagementObjectSearcher(ObjectQuery query)
		{
			this.query = query.QueryString;
		}

		/// <summary>
		/// Runs "select ... from Class [where A = value and B is not null ...]" over the
		/// class's objects.
		/// </summary>
		public ManagementObjectCollection Get()
		{
			Match m = Regex.Match(query, @"^\s*select\s+.+?\s+from\s+(\w+)\s*(?:where\s+(.+))?$", RegexOptions.IgnoreCase);
			if (!m.Success)
			{
				throw new ManagementException("Invalid query");
			}
			// Only a bare "select … from Class [where …]" is understood here, with the where
			// clause checked by Wmi.Matches, so the selected column list never narrows the
			// returned properties.
			return new ManagementObjectCollection(Wmi.Instances(m.Groups[1].Value).Where(o => Wmi.Matches(o, m.Groups[2].Value)).ToList());
		}

		public void Dispose()
		{
		}
	}

	public class ManagementClass : IDisposable
	{
		readonly string path;

		public ManagementClass(string path)
		{
			this.path = path;
		}

		public ManagementObjectCollection GetInstances()
		{
			return new ManagementObjectCollection(Wmi.Instances(path));
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObjectCollection : IDisposable
	{
		readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		public ManagementObjectEnumerator GetEnumerator()
		{
			return new ManagementObjectEnumerator(objects);
		}

		public void Dispose()
		{
		}

		public class ManagementObjectEnumerator : IDisposable
		{
			readonly List<ManagementObject> objects;
			int index = -1;

			internal ManagementObjectEnumerator(List<ManagementObject> objects)
			{
				this.objects = objects;
			}

			public ManagementBaseObject Current => objects[index];

			public bool MoveNext()
			{
				return ++index < objects.Count;
			}

			public void Dispose()
			{
			}
		}
	}

	public class ManagementBaseObject : IDisposable
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string propertyName] => Properties[propertyName].Value;

		public PropertyDataCollection Properties => new PropertyDataCollection(Values);

		public void Dispose()
		{
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		public new void Dispose()
		{
		}
	}

	public class PropertyDataCollection
	{
		readonly Dictionary<string, object> values;

		internal PropertyDataCollection(Dictionary<string, object> values)
		{
			this.values = values;
		}

		public PropertyData this[string propertyName]
		{
			get
			{
				if (!values.ContainsKey(propertyName))
				{
					throw new ManagementException("Not found");
				}
				return new PropertyData(values[propertyName]);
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

	/// <summary>
	/// The classes LocalInfoReader asks for, built from this machine's facts.
	/// </summary>
	static class Wmi
	{
		internal static List<ManagementObject> Instances(string className)
		{
			var list = new List<ManagementObject>();
			switch (className.Trim().ToLowerInvariant())
			{
				case "win32_computersystem":
					list.Add(Object("Manufacturer", Dmi("sys_vendor"), "Model", Dmi("product_name"), "TotalPhysicalMemory", MemTotal()));
					break;
				case "win32_operatingsystem":
					list.Add(Object("Version", Environment.OSVersion.Version.ToString(), "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
					break;
				case "win32_networkadapterconfiguration":
					foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
					{
						string mac = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
						string[] ips = nic.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToArray();
						// IPEnabled here means only that the interface is up and has at least one
						// unicast address, whereas in WMI it marks an adapter with TCP/IP bound
						// and enabled.
						list.Add(Object("IPEnabled", nic.OperationalStatus == OperationalStatus.Up && ips.Length > 0, "MacAddress", mac.Length > 0 ? mac : null, "IPAddress", ips));
					}
					break;
				case "win32_computersystemproduct":
					if (Dmi("product_uuid") != null)
					{
						list.Add(Object("UUID", Dmi("product_uuid")));
					}
					break;
				case "win32_processor":
				case "win32_desktopmonitor":
					// Linux keeps no processor id nor monitor size that WMI's would match.
					break;
				default:
					throw new ManagementException("Invalid class");
			}
			return list;
		}

		/// <summary>
		/// Evaluates a where clause of "Name = value" and "Name is [not] null" terms joined by
		/// "and".
		/// </summary>
		internal static bool Matches(ManagementBaseObject o, string condition)
		{
			if (string.IsNullOrWhiteSpace(condition))
			{
				return true;
			}
			foreach (string term in Regex.Split(condition.Trim(), @"\s+and\s+", RegexOptions.IgnoreCase))
			{
				Match isNull = Regex.Match(term, @"^(\w+)\s+is\s+(not\s+)?null$", RegexOptions.IgnoreCase);
				Match equals = Regex.Match(term, @"^(\w+)\s*=\s*'?([^']*)'?$");
				if (isNull.Success)
				{
					if ((o[isNull.Groups[1].Value] == null) == isNull.Groups[2].Success)
					{
						return false;
					}
				}
				else if (equals.Success)
				{
					if (!string.Equals(Convert.ToString(o[equals.Groups[1].Value]), equals.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
					{
						return false;
					}
				}
				else
				{
					throw new ManagementException("Invalid query");
				}
			}
			return true;
		}

		static ManagementObject Object(params object[] pairs)
		{
			var o = new ManagementObject();
			for (int i = 0; i < pairs.Length; i += 2)
			{
				o.Values[(string)pairs[i]] = pairs[i + 1];
			}
			return o;
		}

		static string Dmi(string name)
		{
			try
			{
				string text = File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
				return text.Length > 0 ? text : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		static ulong MemTotal()
		{
			string line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
			return ulong.Parse(Regex.Match(line, @"\d+").Value) * 1024;
		}
	}
}
