/*
 * Gathers hardware details once and caches them. System, processor and motherboard data come from
 * the SMBIOS sub-provider; memory size comes from the Win32 sub-provider with a WMI fallback;
 * Wi-Fi adapters come from the Win32 sub-provider. Each result is copied into a
 * SystemInformationData, with "<UNAVAILABLE>" replacing null strings and 0 replacing null numbers.
 * A section whose query returned null is left untouched, so it keeps the data class's "UNKNOWN
 * ..." placeholders or empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Policy;
using CommonUtils.OsDebugLog;
using WixInstaller.SystemInformation.SubProviders;

namespace WixInstaller.SystemInformation
{
	public static class SystemInformationProvider
	{
		private static SystemInformationData _data = null;

		public static SystemInformationData GetSystemInformation()
		{
			// Any earlier result is returned as is, even one where every section failed, so later
			// calls never query again.
			if (_data != null)
			{
				Logger.Instance.Log(LogLevel.Info, "Already has info");
				return _data;
			}

			SystemInformationData sysInfoData = new SystemInformationData();

			Logger.Instance.Log(LogLevel.Info, "Harvesting info");

			// These three calls share one SMBIOS load; if it fails, each returns null and the
			// matching sections keep their defaults.
			var sysInfo = SmBiosHwInfoSubProvider.GetSystemInfo();
			var cpuInfos = SmBiosHwInfoSubProvider.GetCPUInfos();
			var mbInfos = SmBiosHwInfoSubProvider.GetMotherBoardInfos();
			var memInfo = Win32ApiHwInfoSubProvider.GetInstalledPhysicalMemoryInKbytes();
			// A result of 0 is treated as a failure just like null, so it also triggers the WMI
			// query; if WMI yields null as well, the stored size is 0.
			if (memInfo == null || memInfo == 0)
			{
				Logger.Instance.Log(LogLevel.Info, "Failed to get memory size using Win32, falling back to WMI");
				memInfo = WmiHwInfoSubProvider.GetInstalledPhysicalMemoryInKbytes();
			}
			var wifiInfos = Win32ApiHwInfoSubProvider.GetWifiAdapterInfos();

			Logger.Instance.Log(LogLevel.Info, "Getting general info");

			if (sysInfo != null)
			{
				sysInfoData.SystemVendor = sysInfo.Vendor ?? "<UNAVAILABLE>";
				sysInfoData.SystemModel = sysInfo.Model ?? "<UNAVAILABLE>";
				sysInfoData.SystemSKU = sysInfo.SKU ?? "<UNAVAILABLE>";
				// A null vPro flag becomes false; when sysInfo itself is null, IsVpro keeps its
				// default of false.
				sysInfoData.IsVpro = sysInfo.IsVPro ?? false;
			}
			sysInfoData.PhysicalMemoryInKBytes = memInfo ?? 0;

			Logger.Instance.Log(LogLevel.Info, "Getting CPU info");

			if (cpuInfos != null)
			{
				IList<SystemInformationData.CPUInformation> sysInfoCpusData = new List<SystemInformationData.CPUInformation>();

				foreach (var cpuInfo in cpuInfos)
				{
					var sysInfoCpuData = new SystemInformationData.CPUInformation();

					sysInfoCpuData.Vendor = cpuInfo.Vendor ?? "<UNAVAILABLE>";
					sysInfoCpuData.Generation = cpuInfo.Generation ?? "<UNAVAILABLE>";
					sysInfoCpuData.SmBiosFamilyId = cpuInfo.SmBiosFamilyId ?? 0;
					sysInfoCpuData.Brand = cpuInfo.Version ?? "<UNAVAILABLE>";
					sysInfoCpuData.X86CpuidFamily = cpuInfo.X86CpuidFamilyId ?? 0;
					sysInfoCpuData.X86CpuidModel = cpuInfo.X86CpuidModelId ?? 0;
					sysInfoCpuData.NumberOfCores = cpuInfo.CoreCount ?? 0;

					sysInfoCpusData.Add(sysInfoCpuData);
				}

				sysInfoData.CPUsInformation = sysInfoCpusData.ToArray();
			}

			Logger.Instance.Log(LogLevel.Info, "Getting motherboard info");

			if (mbInfos != null)
			{
				IList<SystemInformationData.MotherBoardInformation> sysInfoMbsData = new List<SystemInformationData.MotherBoardInformation>();

				foreach (var mbInfo in mbInfos)
				{
					var sysInfoMbData = new SystemInformationData.MotherBoardInformation();

					sysInfoMbData.Manufacturer = mbInfo.Manufacturer ?? "<UNAVAILABLE>";
					sysInfoMbData.Product = mbInfo.Product ?? "<UNAVAILABLE>";
					sysInfoMbData.Version = mbInfo.Version ?? "<UNAVAILABLE>";

					sysInfoMbsData.Add(sysInfoMbData);
				}

				sysInfoData.MotherBoardsInformation = sysInfoMbsData.ToArray();
			}

			Logger.Instance.Log(LogLevel.Info, "Getting Wi-Fi info");

			if (wifiInfos != null)
			{
				IList<SystemInformationData.HardwareInformation> sysInfoWifiData = new List<SystemInformationData.HardwareInformation>();

				foreach (var wifiInfo in wifiInfos)
				{
					var sysInfoHwData = new SystemInformationData.HardwareInformation();

					// Unlike the other sections, Wi-Fi fields are copied without an
					// "<UNAVAILABLE>" substitute, so null values pass through unchanged.
					sysInfoHwData.Vendor = wifiInfo.Manufacturer;
					sysInfoHwData.Model = wifiInfo.Model;

					sysInfoWifiData.Add(sysInfoHwData);
				}

				sysInfoData.WifiAdaptersInformation = sysInfoWifiData.ToArray();
			}

			Logger.Instance.Log(LogLevel.Info, "Done");

			// Assigned only after every section is filled, so the cached object is complete when
			// it is stored.
			_data = sysInfoData;
			return _data;
		}
	}
}
