/*
 * Adds up the Capacity of each Win32_PhysicalMemory module that WMI reports and returns the total
 * in kilobytes; any exception is logged and gives null.
 */
using System;
using System.Management;
using CommonUtils.OsDebugLog;

namespace WixInstaller.SystemInformation.SubProviders
{
	public class WmiHwInfoSubProvider
	{
		public static ulong? GetInstalledPhysicalMemoryInKbytes()
		{
			try
			{
				ulong capacityInBytes = 0;
				using (var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
				using (var memoryModules = searcher.Get())
				{
					foreach (var memoryModule in memoryModules)
					{
						using (memoryModule)
						{
							capacityInBytes += Convert.ToUInt64(memoryModule["Capacity"]);
						}
					}
				}

				// No modules give 0, not null; two 8 GiB modules, 17179869184 bytes in all, give
				// 16777216 here.
				return capacityInBytes / 1024;
			}
			catch (Exception e)
			{
				Logger.Instance.Log(LogLevel.Error, $"ERROR: Failed to query WMI for Win32_PhysicalMemory: {e}");
				return null;
			}
		}
	}
}
