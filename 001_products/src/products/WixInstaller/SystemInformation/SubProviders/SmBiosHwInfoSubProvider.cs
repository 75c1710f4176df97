/*
 * Reads the raw SMBIOS firmware table through GetSystemFirmwareTable, splits it into individual
 * structures and returns system, processor and motherboard details as simple result objects. Every
 * public getter first calls EnsureSmBiosTablesAreLoaded. Under a mutex, that method runs
 * LoadSmBiosTables until one run succeeds. LoadSmBiosTables fetches the buffer, strips its header
 * through RawSMBIOSData and passes the structure bytes to ParseSmBiosTables. Parsing fills the
 * static _type1Table, _type2Tables, _type4Tables and _type131Table properties that the getters
 * read, so these only hold meaningful data after a successful load. A failed load leaves the
 * loaded flag false, so the next getter call tries the whole load again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Threading;
using CommonUtils.OsDebugLog;
using WixInstaller.SystemInformation.SubProviders.SmBiosTables;
using static WixInstaller.SystemInformation.SubProviders.SmBiosTables.BaseSmBiosTable;

namespace WixInstaller.SystemInformation.SubProviders
{
	public class SmBiosHwInfoSubProvider
	{
		/// <summary>
		/// Result of GetSystemInfo: identity strings come from the first Type 1 structure, and the
		/// vPro flag is derived from the first Type 131 structure.
		/// </summary>
		public class SystemInfo
		{
			public string Vendor { get; set; }
			public string Model { get; set; }
			public string SKU { get; set; }
			public bool? IsVPro { get; set; }
		}

		/// <summary>
		/// One instance per central-processor Type 4 structure; the two x86 ids are decoded from
		/// that structure's ProcessorId rather than read directly.
		/// </summary>
		public class CPUInfo
		{
			public string Vendor { get; set; }
			public string Generation { get; set; }
			public uint? SmBiosFamilyId { get; set; }
			public string Version { get; set; }
			public uint? X86CpuidFamilyId { get; set; }
			public uint? X86CpuidModelId { get; set; }
			public uint? CoreCount { get; set; }

			/// <summary>
			/// Decodes the family from the low 32 bits of the id: the 4-bit base family at bits
			/// 8-11, plus the 8-bit extended family at bits 20-27 only when the base is 0xF.
			/// Example: 0x00A00F11 has base 0xF and extended 0xA, giving 0xF + 0xA = 0x19 (25);
			/// 0x000906EA has base 6 and returns 6. A null id yields null.
			/// </summary>
			public static uint? GetX86FamilyId(ulong? processorId)
			{
				if (processorId == null)
					return null;

				uint eax = (uint)(processorId & 0xFFFFFFFF);
				uint familyid = (eax >> 8) & 0xF;
				if (familyid == 0xF)
				{
					uint efi = (eax & 0x0FF00000) >> 20;
					return efi + familyid;
				}
				else
				{
					return familyid;
				}
			}

			/// <summary>
			/// Decodes the model from the low 32 bits: the base model at bits 4-7, with the
			/// extended model from bits 16-19 placed above it only for base family 6 or 0xF.
			/// Example: 0x000906EA has family 6, base model 0xE and extended model 9, giving 0x9E
			/// (158). For other families only the base model is returned.
			/// </summary>
			public static uint? GetX86ModelId(ulong? processorId)
			{
				if (processorId == null)
					return null;

				uint eax = (uint)(processorId & 0xFFFFFFFF);
				uint basefamily = (eax >> 8) & 0xF;
				uint basemodel = (eax >> 4) & 0xF;
				if (basefamily == 0x6 || basefamily == 0xF)
				{
					// Masking bits 16-19 and shifting right by 12 moves them to bits 4-7, directly
					// above the 4-bit base model, so OR joins the two without overlap.
					return ((eax & 0xF0000) >> 12) | basemodel;
				}
				else
				{
					return basemodel;
				}
			}
		}

		public class MotherboardInfo
		{
			public string Manufacturer;
			public string Product;
			public string Version;
		}

		/// <summary>
		/// Provider signature passed to both GetSystemFirmwareTable calls to request the raw SMBIOS
		/// firmware table.
		/// </summary>
		const uint RSMB = 0x52534D42;

		/// <summary>
		/// Header and structure bytes from the latest load attempt; both are reset to null when the
		/// second firmware call reports a size different from the first.
		/// </summary>
		public static SmBiosHwInfoSubProvider.RawSMBIOSData rawSmBiosData;
		public static byte[] rawSmBiosTables;

		[DllImport("kernel32.dll")]
		static extern uint GetSystemFirmwareTable(uint FirmwareTableProviderSignature, uint FirmwareTableID, [Out] byte[] pFirmwareTableBuffer, uint BufferSize);

		// https://learn.microsoft.com/en-us/windows/win32/api/securitybaseapi/nf-securitybaseapi-getsystemfirmwaretable

		private static Mutex SmBiosTablesLoadLock = new Mutex();
		/// <summary>
		/// Set to true only after both the load and the parse succeed, and written only while
		/// SmBiosTablesLoadLock is held; once true it never returns to false.
		/// </summary>
		private static bool SmBiosTablesAreLoaded = false;

		// ##########

		public static SystemInfo GetSystemInfo()
		{
			if (!EnsureSmBiosTablesAreLoaded())
			{
				Logger.Instance.Log(LogLevel.Error, "ERROR: Failed to load SMBIOS Tables");
				return null;
			}

			// vPro check
			bool isVPro = (_type131Table?.CsmePlatformCapabilities?[0] & (uint)Type131SmBiosTable.CSME_PLATFORM_CAPABILITIES.INTEL_AMT) == (uint)Type131SmBiosTable.CSME_PLATFORM_CAPABILITIES.INTEL_AMT; // bit #3 Set when the system is vpro
			if (isVPro)
			{
				Logger.Instance.Log(LogLevel.Info, "SysInfo: System is vPro");
			}
			else if (_type131Table == null)
			{
				Logger.Instance.Log(LogLevel.Info, "SysInfo: System is not vPro [no Table 131 is present (missing 'vpro' signature ?)]");
			}
			else
			{
				Logger.Instance.Log(LogLevel.Info, "SysInfo: System is not vPro [signature found, but INTEL_AMT bit is not set]");
			}

			// _type1Table is non-null here because a parse without any Type 1 structure fails the
			// load.
			return new SystemInfo()
			{
				Vendor = _type1Table.Manufacturer,
				Model = _type1Table.ProductName,
				SKU = _type1Table.SkuNumber,
				IsVPro = isVPro
			};
		}

		public static IList<CPUInfo> GetCPUInfos()
		{
			if (!EnsureSmBiosTablesAreLoaded())
			{
				Logger.Instance.Log(LogLevel.Error, "ERROR: Failed to load SMBIOS Tables");
				return null;
			}

			List<CPUInfo> cpuInfos = new List<CPUInfo>();
			// _type4Tables holds at least one central-processor entry after a successful load, so
			// this list is never empty.
			foreach (var cpuTable in _type4Tables)
			{
				CPUInfo cpuInfo = new CPUInfo()
				{
					Vendor = cpuTable.ProcessorManufacturer,
					Generation = cpuTable.ProcessorFamilyStr,
					SmBiosFamilyId = (uint?)cpuTable.ProcessorFamily,
					Version = cpuTable.ProcessorVersion,
					X86CpuidFamilyId = CPUInfo.GetX86FamilyId(cpuTable.ProcessorId),
					X86CpuidModelId = CPUInfo.GetX86ModelId(cpuTable.ProcessorId),
					CoreCount = cpuTable.CoreCount
				};
				cpuInfos.Add(cpuInfo);
			}

			return cpuInfos;
		}

		public static IList<MotherboardInfo> GetMotherBoardInfos()
		{
			if (!EnsureSmBiosTablesAreLoaded())
			{
				Logger.Instance.Log(LogLevel.Error, "ERROR: Failed to load SMBIOS Tables");
				return null;
			}

			// Missing Type 2 structures do not fail the load, so that case is reported here as
			// null rather than as an empty list.
			if (_type2Tables == null || _type2Tables.Length == 0)
			{
				Logger.Instance.Log(LogLevel.Error, "ERROR: No Type 2 Tables have been loaded");
				return null;
			}

			List<MotherboardInfo> mbInfos = new List<MotherboardInfo>();
			foreach (var type2SmBiosTable in _type2Tables)
			{
				// Any other board type is skipped, so the result can be an empty list when no Type
				// 2 structure is a motherboard.
				if (type2SmBiosTable.BoardType != Type2SmBiosTable.BOARD_TYPE.MOTHER_BOARD)
				{
					Logger.Instance.Log(LogLevel.Warning, "WARNING: Found non-motherboard type (" + type2SmBiosTable.BoardTypeStr + ") Table 2, skipping");
					continue;
				}

				var mbInfo = new MotherboardInfo()
				{
					Manufacturer = type2SmBiosTable.Manufacturer,
					Product = type2SmBiosTable.Product,
					Version = type2SmBiosTable.Version
				};
				mbInfos.Add(mbInfo);
			}

			return mbInfos;
		}

		private static bool IsValidMagicMoveFlag(byte magicMoveFlag)
		{
			return magicMoveFlag == 0x44 || // 'D', EBG/Duet
				magicMoveFlag == 0x45; // 'E', Mobile
		}

		private static bool EnsureSmBiosTablesAreLoaded()
		{
			// The mutex makes the check-then-load a single step, so concurrent first callers cause
			// one load. Reading the flag after release is consistent because it only ever changes
			// from false to true.
			SmBiosTablesLoadLock.WaitOne();
			try
			{
				if (!SmBiosTablesAreLoaded)
				{
					SmBiosTablesAreLoaded = LoadSmBiosTables();
				}
			}
			finally
			{
				SmBiosTablesLoadLock.ReleaseMutex();
			}

			if (!SmBiosTablesAreLoaded)
			{
				Logger.Instance.Log(LogLevel.Error, "ERROR: Failed to load SMBIOS Tables");
				return false;
			}

			return true;
		}

		private static bool LoadSmBiosTables()
		{
			// The first call, with a null buffer and size 0, returns the size needed; the second
			// call fills a buffer of exactly that size and must report the same size back.
			uint bufSize = GetSystemFirmwareTable(RSMB, 0, null, 0);

			byte[] buf = new byte[bufSize];
			var retBufSize = GetSystemFirmwareTable(RSMB, 0, buf, bufSize);
			if (retBufSize != bufSize)
			{
				Logger.Instance.Log(LogLevel.Error, $"ERROR: GetSystemFirmwareTable() returned unexpected size {retBufSize}, expected size {bufSize}");
				rawSmBiosData = null;
				rawSmBiosTables = null;
				return false;
			}

			// RawSMBIOSData drops the 8-byte header (four single bytes and a 32-bit length) and
			// keeps only the structure bytes, which ParseSmBiosTables walks.
			rawSmBiosData = new RawSMBIOSData(buf);
			rawSmBiosTables = rawSmBiosData.SMBIOSTableData;

			return ParseSmBiosTables();
		}

		private static bool ParseSmBiosTables()
		{
			using (var mem = new MemoryStream(rawSmBiosTables))
			{
				IList<Type1SmBiosTable> type1Tables = new List<Type1SmBiosTable>();
				IList<Type2SmBiosTable> type2Tables = new List<Type2SmBiosTable>();
				IList<Type4SmBiosTable> type4Tables = new List<Type4SmBiosTable>();
				IList<Type131SmBiosTable> type131Tables = new List<Type131SmBiosTable>();

				// Each Parse call has to advance the stream past one structure. A single null
				// result aborts the whole parse, while a structure that parses but then fails
				// conversion below is only logged and skipped.
				while (mem.Position < mem.Length)
				{
					var table = BaseSmBiosTable.Parse(mem);
					if (table == null)
					{
						Logger.Instance.Log(LogLevel.Error, $"ERROR: Failed to parse SMBIOS table (offset={mem.Position}/{mem.Length})");
						return false;
					}

					// Types other than 1, 2, 4 and 131 are dropped: Type 3 through its empty case,
					// and the rest through no matching case.
					switch (table.Type)
					{
						case 0x01: // Type 1 table - System Info
							{
								var t = table.ConvertTo<Type1SmBiosTable>();
								if (t != null)
								{
									type1Tables.Add(t);
								}
								else
								{
									Logger.Instance.Log(LogLevel.Error, $"ERROR: Failed to parse SMBIOS Type 1 Table (offset={mem.Position}/{mem.Length})");
								}
							}
							break;

						case 0x02: // Type 2 table - Mobo Info
							{
								var t = table.ConvertTo<Type2SmBiosTable>();
								if (t != null)
								{
									type2Tables.Add(t);
								}
								else
								{
									Logger.Instance.Log(LogLevel.Error, $"ERROR: Failed to parse SMBIOS Type 2 Table (offset={mem.Position}/{mem.Length})");
								}
							}
							break;

						case 0x04: // Type 4 table - CPU Info
							{
								var t = table.ConvertTo<Type4SmBiosTable>();
								// A Type 4 entry without a ProcessorType counts as a parse
								// failure. Only central processors are kept, so other processor
								// kinds never reach GetCPUInfos.
								if (t?.ProcessorType != null)
								{
									if (t.ProcessorType == Type4SmBiosTable.PROCESSOR_TYPE.CENTRAL_PROCESSOR)
									{
										type4Tables.Add(t);
									}
									else
									{
										Logger.Instance.Log(LogLevel.Info, $"Skipping non-central processor type: '{t.ProcessorType}' while parsing SMBIOS Type 4 Table at (offset={mem.Position}/{mem.Length})");
									}
								}
								else
								{
									Logger.Instance.Log(LogLevel.Error, $"ERROR: Failed to parse SMBIOS Type 4 Table (offset={mem.Position}/{mem.Length})");
								}
							}
							break;

						case 0x83: // Type 131 table - Intel VPro Info
							{
								var t = table.ConvertTo<Type131SmBiosTable>();
								if (t != null)
								{
									type131Tables.Add(t);
								}
								else
								{
									Logger.Instance.Log(LogLevel.Error, $"ERROR: Failed to parse SMBIOS Type 131 Table (offset={mem.Position}/{mem.Length})");
								}
							}
							break;

						case 0x03: // Type 3 table - Enclosure Info
							break;
					}
				}

				// Type 1 and Type 4 structures are required: without either, parsing returns false
				// and the loaded flag stays false. Only the first Type 1 and the first Type 131
				// structure are used, while all Type 2 and Type 4 entries are kept.
				if (type1Tables.Count == 0)
				{
					Logger.Instance.Log(LogLevel.Error, $"ERROR: SMBIOS has no Type 1 Tables");
					return false;
				}
				else if (type1Tables.Count > 1)
				{
					Logger.Instance.Log(LogLevel.Info, $"WARNING: SMBIOS has more than 1 Type 1 Tables ({type1Tables.Count}), using only the first table");
				}
				_type1Table = type1Tables[0];

				if (type2Tables.Count == 0)
				{
					Logger.Instance.Log(LogLevel.Error, $"WARNING: SMBIOS has no Type 2 Tables"); // there may be systems without a table of this type (e.g. macmini)
				}
				else if (type2Tables.Count > 1)
				{
					Logger.Instance.Log(LogLevel.Info, $"WARNING: SMBIOS has more than 1 Type 2 Tables ({type2Tables.Count})");
				}
				// Stored even when empty; GetMotherBoardInfos then turns the empty array into a
				// null result.
				_type2Tables = type2Tables?.ToArray();

				if (type4Tables.Count == 0)
				{
					Logger.Instance.Log(LogLevel.Error, $"ERROR: SMBIOS has no Type 4 Tables");
					return false;
				}
				_type4Tables = type4Tables.ToArray();

				if (type131Tables.Count == 0)
				{
					// it's possible to have missing vpro tables, this doesn't mean invalid SMBIOS
					_type131Table = null;
				}
				else
				{
					if (type131Tables.Count > 1)
					{
						Logger.Instance.Log(LogLevel.Info, $"SMBIOS has more than 1 ({type131Tables.Count}) Type 131 Tables");
					}

					_type131Table = type131Tables[0];
				}
			}

			return true;
		}

		private static Type1SmBiosTable _type1Table { get; set; }
		private static Type2SmBiosTable[] _type2Tables { get; set; }
		private static Type4SmBiosTable[] _type4Tables { get; set; }
		private static Type131SmBiosTable _type131Table { get; set; }

		// ##########

		[StructLayout(LayoutKind.Sequential)]
		public class RawSMBIOSData
		{
			public byte Used20CallingMethod;
			public byte SMBIOSMajorVersion;
			public byte SMBIOSMinorVersion;
			public byte DmiRevision;
			public int Length;
			public byte[] SMBIOSTableData;

			/// <summary>
			/// Reads the four header bytes and the 32-bit length in order, then that many structure
			/// bytes; BinaryReader.ReadBytes returns fewer bytes if the buffer ends early.
			/// </summary>
			public RawSMBIOSData(byte[] rawTableData)
			{
				using (var mem = new MemoryStream(rawTableData))
				using (var reader = new BinaryReader(mem, Encoding.UTF8, true))
				{
					Used20CallingMethod = reader.ReadByte();
					SMBIOSMajorVersion = reader.ReadByte();
					SMBIOSMinorVersion = reader.ReadByte();
					DmiRevision = reader.ReadByte();
					Length = reader.ReadInt32();
					SMBIOSTableData = reader.ReadBytes(Length);
				}
			}
		}
	}
}
