using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CommonUtils.OsDebugLog;
using Microsoft.Win32;

namespace WixInstaller.SystemInformation.SubProviders
{
	/// <summary>
	/// Reads hardware details through Win32 and the registry. Each getter logs its own failure and
	/// returns null instead of throwing.
	/// </summary>
	public class Win32ApiHwInfoSubProvider
	{
		public class WifiAdapterInfo
		{
			public string Manufacturer { get; set; }
			public string Model { get; set; }
		}

		// The network adapters' device class
		const string NETWORK_ADAPTERS_CLASS_KEY = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
		const int IF_TYPE_IEEE80211 = 71; // IANA ifType of Wi-Fi interfaces

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool GetPhysicallyInstalledSystemMemory(out ulong TotalMemoryInKilobytes);

		// https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/nf-sysinfoapi-getphysicallyinstalledsystemmemory

		// ##########

		public static ulong? GetInstalledPhysicalMemoryInKbytes()
		{
			// The call returns false on failure and sets the last Win32 error, which SetLastError
			// lets us read right after. On success the value is already in kilobytes.
			if (!GetPhysicallyInstalledSystemMemory(out ulong memoryInKbytes))
			{
				Logger.Instance.Log(LogLevel.Error, $"ERROR: GetPhysicallyInstalledSystemMemory() failed, error {Marshal.GetLastWin32Error()}");
				return null;
			}

			return memoryInKbytes;
		}

		public static IList<WifiAdapterInfo> GetWifiAdapterInfos()
		{
			using (var classKey = Registry.LocalMachine.OpenSubKey(NETWORK_ADAPTERS_CLASS_KEY))
			{
				if (classKey == null)
				{
					Logger.Instance.Log(LogLevel.Error, $@"ERROR: Failed to open registry key 'HKLM\{NETWORK_ADAPTERS_CLASS_KEY}'");
					// Null means the class key could not be opened. An empty list means it opened
					// but held no Wi-Fi adapter.
					return null;
				}

				List<WifiAdapterInfo> wifiInfos = new List<WifiAdapterInfo>();
				// Each adapter has a numbered subkey (0000, 0001, ...); others, such as 'Properties', are not adapters
				foreach (var adapterKeyName in classKey.GetSubKeyNames().Where(name => name.All(char.IsDigit)).OrderBy(name => name))
				{
					using (var adapterKey = classKey.OpenSubKey(adapterKeyName))
					{
						// A numbered subkey that fails to open, or that has no *IfType value, is
						// skipped.
						var ifType = adapterKey?.GetValue("*IfType");
						if (ifType == null || Convert.ToInt32(ifType) != IF_TYPE_IEEE80211)
						{
							continue;
						}

						// A missing value becomes "<UNAVAILABLE>", so neither property is ever
						// null.
						var wifiInfo = new WifiAdapterInfo()
						{
							Manufacturer = adapterKey.GetValue("ProviderName")?.ToString() ?? "<UNAVAILABLE>",
							Model = adapterKey.GetValue("DriverDesc")?.ToString() ?? "<UNAVAILABLE>"
						};
						Logger.Instance.Log(LogLevel.Info, $"Found Wi-Fi adapter '{wifiInfo.Model}' from '{wifiInfo.Manufacturer}'");
						wifiInfos.Add(wifiInfo);
					}
				}

				return wifiInfos;
			}
		}
	}
}
