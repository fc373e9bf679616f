// Stand-in for the BIOS query of System.Management: WMI is not implemented under Mono, and the BIOS is a device
// that is not rebuilt. It answers only Win32_BIOS, from this machine's DMI data, or where the machine has none
// (containers) from the kernel's name and the machine ID.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
	public class ManagementObjectSearcher
	{
		private readonly string queryString;

		public ManagementObjectSearcher(string queryString)
		{
			this.queryString = queryString;
		}

		public ManagementObject[] Get()
		{
			if (!queryString.Contains("Win32_BIOS"))
				return new ManagementObject[0];

			ManagementObject bios = new ManagementObject();
			bios.Properties["Manufacturer"] = ReadFirst("/sys/class/dmi/id/bios_vendor", "/proc/sys/kernel/ostype");
			bios.Properties["SerialNumber"] = ReadFirst("/sys/class/dmi/id/product_serial", "/etc/machine-id");
			return new ManagementObject[] { bios };
		}

		private static string ReadFirst(params string[] paths)
		{
			foreach (string path in paths)
			{
				try
				{
					string value = File.ReadAllText(path).Trim();
					if (value != "")
						return value;
				}
				catch (Exception)
				{
				}
			}
			return null;
		}
	}

	public class ManagementObject
	{
		internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

		public object this[string propertyName]
		{
			get { return Properties[propertyName]; }
		}
	}
}
