/*
 * Holds the collected hardware description that SystemInformationProvider fills in, with every
 * field starting at a placeholder so sections that cannot be read keep a recognisable default.
 */
using System;

namespace WixInstaller.SystemInformation
{
	public class SystemInformationData
	{
		public class CPUInformation
		{
			public string Vendor = "UNKNOWN CPU VENDOR";
			public string Generation = "UNKNOWN CPU GENERATION";
			public UInt32 SmBiosFamilyId = 0;
			public string Brand = "UNKNOWN CPU BRAND";
			public UInt32 X86CpuidFamily = 0;
			public UInt32 X86CpuidModel = 0;
			public UInt32 NumberOfCores = 0;
		}

		public class MotherBoardInformation
		{
			public string Manufacturer = "UNKNOWN MB MANUFACTURER";
			public string Product = "UNKNOWN MB PRODUCT";
			public string Version = "UNKNOWN MB VERSION";
		}

		public class HardwareInformation
		{
			public string Vendor = "UNKNOWN HARDWARE VENDOR";
			public string Model = "UNKNOWN HARDWARE MODEL";
		}

		/// <summary>
		/// These stay as placeholders when the SMBIOS system query returns null; IsVpro then keeps
		/// its default of false.
		/// </summary>
		public string SystemVendor = "UNKNOWN SYSTEM VENDOR";
		public string SystemModel = "UNKNOWN SYSTEM MODEL";
		public string SystemSKU = "UNKNOWN SYSTEM SKU";

		/// <summary>
		/// Arrays start empty rather than null, so a section the provider could not read yields
		/// zero entries.
		/// </summary>
		public CPUInformation[] CPUsInformation = new CPUInformation[0];

		public MotherBoardInformation[] MotherBoardsInformation = new MotherBoardInformation[0];

		public UInt64 PhysicalMemoryInKBytes;

		public HardwareInformation[] WifiAdaptersInformation = new HardwareInformation[0];

		public bool IsVpro;
	}
}
