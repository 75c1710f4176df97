/*
 * Decodes an SMBIOS processor information structure (type 4) from its raw bytes into nullable
 * properties, with enums that name the coded values those bytes carry. ParseRawData walks RawData
 * once through a MemoryStream, calling the base-class Parse helpers in layout order and storing
 * each result, so every property stays null until its field has been read. The fields up to the
 * upgrade byte must all be present, while the later fields form an optional tail that may end at
 * any point. Computed properties then merge narrow fields with their wider counterparts:
 * ProcessorFamily defers to ProcessorFamily2 when the first family byte asks for it, and the core
 * and thread counts fall back to their 16-bit fields when the byte form is 0xFF. Voltages turns
 * the single voltage byte into a list of volts.
 */
namespace WixInstaller.SystemInformation.SubProviders.SmBiosTables
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using CommonUtils.OsDebugLog;

    /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
    public class Type4SmBiosTable : BaseSmBiosTable
    {
        /// <summary>
        /// Mixes one flag bit with a small code: bit 0x40 marks the socket as populated while the
        /// low three bits (mask OTHER = 0x07) hold a state code, so a raw value of 0x41 reads as
        /// populated plus CPU_ENABLED. Test the state with (value &amp; 0x07) compared for equality
        /// rather than with HasFlag, since HasFlag(CPU_DISABLED_BY_BIOS) is also true for a code of
        /// 0x07. The Status property is a plain byte, so cast it to this enum before testing.
        /// </summary>
        [Flags]
        public enum STATUS : byte
        {
            /// <summary>
            /// This is the only independent bit here; the remaining members are values of the low
            /// three bits, not flags that combine.
            /// </summary>
            CPU_SOCKET_POPULATED = 0x40,
            OTHER = 0x07,
            CPU_IDLE_WAITING_TO_BE_ENABLED = 0x04,
            CPU_DISABLED_BY_BIOS = 0x03,
            CPU_DISABLED_BY_USER = 0x02,
            CPU_ENABLED = 0x01,
            UNKNOWN = 0x00,
        }

        /// <summary>
        /// Values of the processor type byte; ParseRawData casts the raw byte straight to this
        /// enum, so a byte outside 0x01 to 0x06 still produces a value, which prints as its number.
        /// </summary>
        public enum PROCESSOR_TYPE : byte
        {
            OTHER = 0X01,
            UNKNOWN = 0X02,
            CENTRAL_PROCESSOR = 0X03,
            MATH_PROCESSOR = 0X04,
            DSP_PROCESSOR = 0X05,
            VIDEO_PROCESSOR = 0X06,
          }

        /// <summary>
        /// Typed as uint so that one enum can hold both the one-byte codes from ProcessorFamily1
        /// and the 16-bit codes from ProcessorFamily2; members above 0xFF can only come from the
        /// second field. Codes missing from the list, such as 0x16, still cast without error and
        /// print as numbers.
        /// </summary>
        public enum PROCESSOR_FAMILY : uint
        {
            OTHER = 0x0001,
            UNKNOWN = 0x0002,
            I8086 = 0x0003,
            I80286 = 0x0004,
            INTEL_386 = 0x0005,
            INTEL_486 = 0x0006,
            I8087 = 0x0007,
            I80287 = 0x0008,
            I80387 = 0x0009,
            I80487 = 0x000A,
            INTEL_PENTIUM_PROCESSOR = 0x000B,
            PENTIUM_PRO_PROCESSOR = 0x000C,
            PENTIUM_II_PROCESSOR = 0x000D,
            PENTIUM_PROCESSOR_WITH_MMX = 0x000E,
            INTEL_CELERON_PROCESSOR = 0x000F,
            PENTIUM_II_XEON_PROCESSOR = 0x0010,
            PENTIUM_III_PROCESSOR = 0x0011,
            M1_FAMILY = 0x0012,
            M2_FAMILY = 0x0013,
            INTEL_CELERON_M_PROCESSOR = 0x0014,
            INTEL_PENTIUM_4_HT_PROCESSOR = 0x0015,
            AMD_DURON_PROCESSOR_FAMILY = 0x0018,
            K5_FAMILY = 0x0019,
            K6_FAMILY = 0x001A,
            K6_2 = 0x001B,
            K6_3 = 0x001C,
            AMD_ATHLON_FAMILY = 0x001D,
            AMD_29000_FAMILY = 0x001E,
            K6_2_PLUS = 0x001F,
            POWER_PC_FAMILY = 0x0020,
            POWER_PC_601 = 0x0021,
            POWER_PC_603 = 0x0022,
            POWER_PC_603_PLUS = 0x0023,
            POWER_PC_604 = 0x0024,
            POWER_PC_620 = 0x0025,
            POWER_PC_X704 = 0x0026,
            POWER_PC_750 = 0x0027,
            INTEL_CORE_DUO_PROCESSOR = 0x0028,
            INTEL_CORE_DUO_MOBILE_PROCESSOR = 0x0029,
            INTEL_CORE_SOLO_MOBILE_PROCESSOR = 0x002A,
            INTEL_ATOM_PROCESSOR = 0x002B,
            INTEL_CORE_M_PROCESSOR = 0x002C,
            INTEL_CORE_M3_PROCESSOR = 0x002D,
            INTEL_CORE_M5_PROCESSOR = 0x002E,
            INTEL_CORE_M7_PROCESSOR = 0x002F,
            ALPHA_FAMILY = 0x0030,
            ALPHA_21064 = 0x0031,
            ALPHA_21066 = 0x0032,
            ALPHA_21164 = 0x0033,
            ALPHA_21164_PC = 0x0034,
            ALPHA_21164_A = 0x0035,
            ALPHA_21264 = 0x0036,
            ALPHA_21364 = 0x0037,
            AMD_TURION_II_ULTRA_DUAL_CORE_MOBILE_M_PROCESSOR_FAMILY = 0x0038,
            AMD_TURION_II_DUAL_CORE_MOBILE_M_PROCESSOR_FAMILY = 0x0039,
            AMD_ATHLON_II_DUAL_CORE_M_PROCESSOR_FAMILY = 0x003A,
            AMD_OPTERON_6100_SERIES_PROCESSOR = 0x003B,
            AMD_OPTERON_4100_SERIES_PROCESSOR = 0x003C,
            AMD_OPTERON_6200_SERIES_PROCESSOR = 0x003D,
            AMD_OPTERON_4200_SERIES_PROCESSOR = 0x003E,
            AMD_FX_SERIES_PROCESSOR = 0x003F,
            MIPS_FAMILY = 0x0040,
            MIPS_R4000 = 0x0041,
            MIPS_R4200 = 0x0042,
            MIPS_R4400 = 0x0043,
            MIPS_R4600 = 0x0044,
            MIPS_R10000 = 0x0045,
            AMD_C_SERIES_PROCESSOR = 0x0046,
            AMD_E_SERIES_PROCESSOR = 0x0047,
            AMD_A_SERIES_PROCESSOR = 0x0048,
            AMD_G_SERIES_PROCESSOR = 0x0049,
            AMD_Z_SERIES_PROCESSOR = 0x004A,
            AMD_R_SERIES_PROCESSOR = 0x004B,
            AMD_OPTERON_4300_SERIES_PROCESSOR = 0x004C,
            AMD_OPTERON_6300_SERIES_PROCESSOR = 0x004D,
            AMD_OPTERON_3300_SERIES_PROCESSOR = 0x004E,
            AMD_FIREPRO_SERIES_PROCESSOR = 0x004F,
            SPARC_FAMILY = 0x0050,
            SUPER_SPARC = 0x0051,
            MICRO_SPARC_II = 0x0052,
            MICRO_SPARC_II_EP = 0x0053,
            ULTRA_SPARC = 0x0054,
            ULTRA_SPARC_II = 0x0055,
            ULTRA_SPARC_I_II = 0x0056,
            ULTRA_SPARC_III = 0x0057,
            ULTRA_SPARC_III_I = 0x0058,
            M68040_FAMILY = 0x0060,
            M68XXX = 0x0061,
            M68000 = 0x0062,
            M68010 = 0x0063,
            M68020 = 0x0064,
            M68030 = 0x0065,
            AMD_ATHLON_X4_QUAD_CORE_PROCESSOR_FAMILY = 0x0066,
            AMD_OPTERON_X1000_SERIES_PROCESSOR = 0x0067,
            AMD_OPTERON_X2000_SERIES_APU = 0x0068,
            AMD_OPTERON_A_SERIES_PROCESSOR = 0x0069,
            AMD_OPTERON_X3000_SERIES_APU = 0x006A,
            AMD_ZEN_PROCESSOR_FAMILY = 0x006B,
            HOBBIT_FAMILY = 0x0070,
            CRUSOE_TM5000_FAMILY = 0x0078,
            CRUSOE_TM3000_FAMILY = 0x0079,
            EFFICEON_TM8000_FAMILY = 0x007A,
            WEITEK = 0x0080,
            ITANIUM_PROCESSOR = 0x0082,
            AMD_ATHLON_64_PROCESSOR_FAMILY = 0x0083,
            AMD_OPTERON_PROCESSOR_FAMILY = 0x0084,
            AMD_SEMPRON_PROCESSOR_FAMILY = 0x0085,
            AMD_TURION_64_MOBILE_TECHNOLOGY = 0x0086,
            DUAL_CORE_AMD_OPTERON_PROCESSOR_FAMILY = 0x0087,
            AMD_ATHLON_64_X2_DUAL_CORE_PROCESSOR_FAMILY = 0x0088,
            AMD_TURION_64_X2_MOBILE_TECHNOLOGY = 0x0089,
            QUAD_CORE_AMD_OPTERON_PROCESSOR_FAMILY = 0x008A,
            THIRD_GENERATION_AMD_OPTERON_PROCESSOR_FAMILY = 0x008B,
            AMD_PHENOM_FX_QUAD_CORE_PROCESSOR_FAMILY = 0x008C,
            AMD_PHENOM_X4_QUAD_CORE_PROCESSOR_FAMILY = 0x008D,
            AMD_PHENOM_X2_DUAL_CORE_PROCESSOR_FAMILY = 0x008E,
            AMD_ATHLON_X2_DUAL_CORE_PROCESSOR_FAMILY = 0x008F,
            PA_RISC_FAMILY = 0x0090,
            PA_RISC_8500 = 0x0091,
            PA_RISC_8000 = 0x0092,
            PA_RISC_7300_LC = 0x0093,
            PA_RISC_7200 = 0x0094,
            PA_RISC_7100 = 0x0095,
            PA_RISC_7100_LC = 0x0096,
            V30_FAMILY = 0x00A0,
            QUAD_CORE_INTEL_XEON_PROCESSOR_3200_SERIES = 0x00A1,
            DUAL_CORE_INTEL_XEON_PROCESSOR_3000_SERIES = 0x00A2,
            QUAD_CORE_INTEL_XEON_PROCESSOR_5300_SERIES = 0x00A3,
            DUAL_CORE_INTEL_XEON_PROCESSOR_5100_SERIES = 0x00A4,
            DUAL_CORE_INTEL_XEON_PROCESSOR_5000_SERIES = 0x00A5,
            DUAL_CORE_INTEL_XEON_PROCESSOR_LV = 0x00A6,
            DUAL_CORE_INTEL_XEON_PROCESSOR_ULV = 0x00A7,
            DUAL_CORE_INTEL_XEON_PROCESSOR_7100_SERIES = 0x00A8,
            QUAD_CORE_INTEL_XEON_PROCESSOR_5400_SERIES = 0x00A9,
            QUAD_CORE_INTEL_XEON_PROCESSOR = 0x00AA,
            DUAL_CORE_INTEL_XEON_PROCESSOR_5200_SERIES = 0x00AB,
            DUAL_CORE_INTEL_XEON_PROCESSOR_7200_SERIES = 0x00AC,
            QUAD_CORE_INTEL_XEON_PROCESSOR_7300_SERIES = 0x00AD,
            QUAD_CORE_INTEL_XEON_PROCESSOR_7400_SERIES = 0x00AE,
            MULTI_CORE_INTEL_XEON_PROCESSOR_7400_SERIES = 0x00AF,
            PENTIUM_III_XEON_PROCESSOR = 0x00B0,
            PENTIUM_III_PROCESSOR_WITH_INTEL_SPEEDSTEP_TECHNOLOGY = 0x00B1,
            PENTIUM_4_PROCESSOR = 0x00B2,
            INTEL_XEON_PROCESSOR = 0x00B3,
            AS400_FAMILY = 0x00B4,
            INTEL_XEON_PROCESSOR_MP = 0x00B5,
            AMD_ATHLON_XP_PROCESSOR_FAMILY = 0x00B6,
            AMD_ATHLON_MP_PROCESSOR_FAMILY = 0x00B7,
            INTEL_ITANIUM_2_PROCESSOR = 0x00B8,
            INTEL_PENTIUM_M_PROCESSOR = 0x00B9,
            INTEL_CELERON_D_PROCESSOR = 0x00BA,
            INTEL_PENTIUM_D_PROCESSOR = 0x00BB,
            INTEL_PENTIUM_PROCESSOR_EXTREME_EDITION = 0x00BC,
            INTEL_CORE_SOLO_PROCESSOR = 0x00BD,
            RESERVED = 0x00BE,
            INTEL_CORE_2_DUO_PROCESSOR = 0x00BF,
            INTEL_CORE_2_SOLO_PROCESSOR = 0x00C0,
            INTEL_CORE_2_EXTREME_PROCESSOR = 0x00C1,
            INTEL_CORE_2_QUAD_PROCESSOR = 0x00C2,
            INTEL_CORE_2_EXTREME_MOBILE_PROCESSOR = 0x00C3,
            INTEL_CORE_2_DUO_MOBILE_PROCESSOR = 0x00C4,
            INTEL_CORE_2_SOLO_MOBILE_PROCESSOR = 0x00C5,
            INTEL_CORE_I7_PROCESSOR = 0x00C6,
            DUAL_CORE_INTEL_CELERON_PROCESSOR = 0x00C7,
            IBM_390_FAMILY = 0x00C8,
            G4 = 0x00C9,
            G5 = 0x00CA,
            ESA_390_G6 = 0x00CB,
            Z_ARCHITECTURE_BASE = 0x00CC,
            INTEL_CORE_I5_PROCESSOR = 0x00CD,
            INTEL_CORE_I3_PROCESSOR = 0x00CE,
            INTEL_CORE_I9_PROCESSOR = 0x00CF,
            VIA_C7_M_PROCESSOR_FAMILY = 0x00D2,
            VIA_C7_D_PROCESSOR_FAMILY = 0x00D3,
            VIA_C7_PROCESSOR_FAMILY = 0x00D4,
            VIA_EDEN_PROCESSOR_FAMILY = 0x00D5,
            MULTI_CORE_INTEL_XEON_PROCESSOR = 0x00D6,
            DUAL_CORE_INTEL_XEON_PROCESSOR_3XXX_SERIES = 0x00D7,
            QUAD_CORE_INTEL_XEON_PROCESSOR_3XXX_SERIES = 0x00D8,
            VIA_NANO_PROCESSOR_FAMILY = 0x00D9,
            DUAL_CORE_INTEL_XEON_PROCESSOR_5XXX_SERIES = 0x00DA,
            QUAD_CORE_INTEL_XEON_PROCESSOR_5XXX_SERIES = 0x00DB,
            DUAL_CORE_INTEL_XEON_PROCESSOR_7XXX_SERIES = 0x00DD,
            QUAD_CORE_INTEL_XEON_PROCESSOR_7XXX_SERIES = 0x00DE,
            MULTI_CORE_INTEL_XEON_PROCESSOR_7XXX_SERIES = 0x00DF,
            MULTI_CORE_INTEL_XEON_PROCESSOR_3400_SERIES = 0x00E0,
            AMD_OPTERON_3000_SERIES_PROCESSOR = 0x00E4,
            AMD_SEMPRON_II_PROCESSOR = 0x00E5,
            EMBEDDED_AMD_OPTERON_QUAD_CORE_PROCESSOR_FAMILY = 0x00E6,
            AMD_PHENOM_TRIPLE_CORE_PROCESSOR_FAMILY = 0x00E7,
            AMD_TURION_ULTRA_DUAL_CORE_MOBILE_PROCESSOR_FAMILY = 0x00E8,
            AMD_TURION_DUAL_CORE_MOBILE_PROCESSOR_FAMILY = 0x00E9,
            AMD_ATHLON_DUAL_CORE_PROCESSOR_FAMILY = 0x00EA,
            AMD_SEMPRON_SI_PROCESSOR_FAMILY = 0x00EB,
            AMD_PHENOM_II_PROCESSOR_FAMILY = 0x00EC,
            AMD_ATHLON_II_PROCESSOR_FAMILY = 0x00ED,
            SIX_CORE_AMD_OPTERON_PROCESSOR_FAMILY = 0x00EE,
            AMD_SEMPRON_M_PROCESSOR_FAMILY = 0x00EF,
            I860 = 0x00FA,
            I960 = 0x00FB,
            /// <summary>
            /// Marker value in ProcessorFamily1 telling ProcessorFamily to take the code from
            /// ProcessorFamily2 instead; it is never returned by ProcessorFamily itself.
            /// </summary>
            USE_FAMILY2 = 0x00FE,
            RESERVED_2 = 0x00FF,
            /// <summary>
            /// From here on the codes need 16 bits and can only be reached through
            /// ProcessorFamily2.
            /// </summary>
            ARM_V7 = 0X100,
            ARM_V8 = 0X101,
            ARM_V9 = 0X102,
            RESERVED_ARM = 0X103,
            SH_3 = 0X104,
            SH_4 = 0X105,
            ARM = 0X118,
            STRONG_ARM = 0X119,
            I6x86 = 0X12C,
            MEDIA_GX = 0X12D,
            MII = 0X12E,
            WIN_CHIP = 0X140,
            DSP = 0X15E,
            VIDEO_PROCESSOR = 0X1F4,
            RISC_V_RV32 = 0X200,
            RISC_V_RV64 = 0X201,
            RISC_V_RV128= 0X202,
            LOONGARCH = 0X258,
            LOONGSON_1_PROCESSOR_FAMILY = 0X259,
            LOONGSON_2_PROCESSOR_FAMILY = 0X25A,
            LOONGSON_3_PROCESSOR_FAMILY = 0X25B,
            LOONGSON_2K_PROCESSOR_FAMILY = 0X25C,
            LOONGSON_3A_PROCESSOR_FAMILY = 0X25D,
            LOONGSON_3B_PROCESSOR_FAMILY = 0X25E,
            LOONGSON_3C_PROCESSOR_FAMILY = 0X25F,
            LOONGSON_3D_PROCESSOR_FAMILY = 0X260,
            LOONGSON_3E_PROCESSOR_FAMILY = 0X261,
            DUAL_CORE_LOONGSON_2K_PROCESSOR_2XXX_SERIES = 0X262,
            QUAD_CORE_LOONGSON_3A_PROCESSOR_5XXX_SERIES = 0X26C,
            MULTI_CORE_LOONGSON_3A_PROCESSOR_5XXX_SERIES = 0X26D,
            QUAD_CORE_LOONGSON_3B_PROCESSOR_5XXX_SERIES = 0X26E,
            MULTI_CORE_LOONGSON_3B_PROCESSOR_5XXX_SERIES = 0X26F,
            MULTI_CORE_LOONGSON_3C_PROCESSOR_5XXX_SERIES = 0X270,
            MULTI_CORE_LOONGSON_3D_PROCESSOR_5XXX_SERIES = 0X271,
            RESERVED_3 = 0XFFFE,
            RESERVED_4 = 0XFFFF,
        }
        /// <summary>
        /// Socket or upgrade codes, cast directly from the raw byte in ParseRawData;
        /// ProcessorUpgradeStr prints the member name.
        /// </summary>
        public enum PROCESSOR_UPGRADE : byte
        {
            OTHER = 0x01,
            UNKNOWN = 0x02,
            DAUGHTER_BOARD = 0x03,
	        ZIF_SOCKET = 0x04,
	        REPLACEABLE_PIGGY_BACK = 0x05,
	        NONE = 0x06,
	        LIF_SOCKET = 0x07,
	        SLOT_1 = 0x08,
	        SLOT_2 = 0x09,
	        SOCKET_370_PIN = 0x0A,
	        SLOT_A = 0x0B,
	        SLOT_C = 0x0C,
	        SOCKET_423 = 0x0D,
	        /// <summary>
	        /// SOCKET_462 and SOCKET_A share the value 0x0E, so the two compare equal and
	        /// Enum.ToString for that byte may return either name.
	        /// </summary>
	        SOCKET_462 = 0x0E,
            SOCKET_A = 0x0E,
	        SOCKET_478 = 0x0F,
	        SOCKET_754 = 0x10,
	        SOCKET_940 = 0x11,
	        SOCKET_939 = 0x12,
	        SOCKET_MPGA604 = 0x13,
	        SOCKET_LGA771 = 0x14,
	        SOCKET_LGA775 = 0x15,
	        SOCKET_S1 = 0x16,
	        SOCKET_AM2 = 0x17,
	        SOCKET_F = 0x18,
	        SOCKET_LGA1366 = 0x19,
	        SOCKET_G34 = 0x1A,
	        SOCKET_AM3 = 0x1B,
	        SOCKET_C32 = 0x1C,
	        SOCKET_LGA1156 = 0x1D,
	        SOCKET_LGA1567 = 0x1E,
	        SOCKET_PGA988A = 0x1F,
	        SOCKET_BGA1288 = 0x20,
	        SOCKET_RPGA988B = 0x21,
	        SOCKET_BGA1023 = 0x22,
	        SOCKET_BGA1224 = 0x23,
	        SOCKET_LGA1155 = 0x24,
	        SOCKET_LGA1356 = 0x25,
	        SOCKET_LGA2011 = 0x26,
	        SOCKET_FS1 = 0x27,
	        SOCKET_FS2 = 0x28,
	        SOCKET_FM1 = 0x29,
	        SOCKET_FM2 = 0x2A,
	        SOCKET_LGA2011_3 = 0x2B,
	        SOCKET_LGA1356_3 = 0x2C,
	        SOCKET_LGA1150 = 0x2D,
	        SOCKET_BGA1168 = 0x2E,
	        SOCKET_BGA1234 = 0x2F,
	        SOCKET_BGA1364 = 0x30,
	        SOCKET_AM4 = 0x31,
	        SOCKET_LGA1151 = 0x32,
	        SOCKET_BGA1356 = 0x33,
	        SOCKET_BGA1440 = 0x34,
	        SOCKET_BGA1515 = 0x35,
	        SOCKET_LGA3467_1 = 0x36,
	        SOCKET_SP3 = 0x37,
	        SOCKET_SP3R2 = 0x38,
	        SOCKET_LGA2066 = 0x39,
	        SOCKET_BGA1392 = 0x3A,
	        SOCKET_BGA1510 = 0x3B,
	        SOCKET_BGA1528 = 0x3C,
	        SOCKET_LGA4189 = 0x3D,
	        SOCKET_LGA1200 = 0x3E,
	        SOCKET_LGA4677 = 0x3F,
	        SOCKET_LGA1700 = 0x40,
	        SOCKET_LGA1744 = 0x41,
	        SOCKET_LGA1781 = 0x42,
	        SOCKET_BGA1211 = 0x43,
	        SOCKET_BGA2422 = 0x44,
	        SOCKET_LGA1211 = 0x45,
	        SOCKET_LGA2422 = 0x46,
	        SOCKET_LGA5773 = 0x47,
	        SOCKET_BGA5773 = 0x48,
        }

        /// <summary>
        /// Bit flags for ProcessorCharacteristics, which is stored as a plain uint; cast it to this
        /// enum to test bits, e.g., a raw value of 0x000C gives MULTI_CORE | CAPABLE_64_BIT. Bit
        /// 0x01 has no member, so it shows up only as a number in ToString.
        /// </summary>
        [Flags]
        public enum PROCESSOR_CHARACTERISTICS : uint
        {
            ARM64_SOC_ID = 0x200,
            CAPABLE_128_BIT = 0x100,
            POWER_PERFORMANCE_CONTROL = 0x80,
            ENHANCED_VIRTUALIZATION = 0x40,
            EXECUTE_PROTECTION = 0x20,
            HARDWARE_THREAD = 0x10,
            MULTI_CORE = 0x08,
            CAPABLE_64_BIT = 0x04,
            /// <summary>
            /// UNKNOWN is a separate bit here, not the zero value, so it can appear combined with
            /// other flags.
            /// </summary>
            UNKNOWN = 0x02
        }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public override byte Type => 4;

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        /// For ByteLength = 0; Description = A string containing Socket reference designation type text as is silk-screened on the board.
        public string SocketDesignation { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public PROCESSOR_TYPE? ProcessorType { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />

        public byte? ProcessorFamily1 { get; private set; }

        /// <summary>
        /// Resolves the effective family from the two family fields. Example: ProcessorFamily1 =
        /// 0xC6 returns INTEL_CORE_I7_PROCESSOR directly; ProcessorFamily1 = 0xFE (USE_FAMILY2)
        /// with ProcessorFamily2 = 0x118 returns ARM.
        /// </summary>
        public PROCESSOR_FAMILY? ProcessorFamily
        {
            get
            {
                // Null when parsing stopped before the family byte was read.
                if (!ProcessorFamily1.HasValue)
                {
                    return null;
                }

                // The byte is widened to the uint enum before the comparison, so only the value
                // 0xFE switches to the second field.
                if ((PROCESSOR_FAMILY)ProcessorFamily1.Value is PROCESSOR_FAMILY.USE_FAMILY2)
                {
                    // ProcessorFamily2 belongs to the optional tail; when the table ended before
                    // it, the result is null rather than USE_FAMILY2.
                    if (!ProcessorFamily2.HasValue)
                    {
                        return null;
                    }
                    return (PROCESSOR_FAMILY)ProcessorFamily2.Value;
                }
                // Every other byte is cast as it stands, including codes without a named member.
                return (PROCESSOR_FAMILY)ProcessorFamily1.Value;
            }
        }

        /// <summary>
        /// Member name of the resolved family, or null when ProcessorFamily is null; an unnamed
        /// code yields its decimal number as text.
        /// </summary>
        public string ProcessorFamilyStr => ProcessorFamily?.ToString();

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public string ProcessorManufacturer { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public ulong? ProcessorId { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        /// For ByteLength = 0; Description = A string that describes the processor.
        public string ProcessorVersion { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public byte? VoltageCode { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public double[] Voltages
        {
            // Decodes VoltageCode in one of two ways depending on bit 7. Returns null when no
            // voltage byte was read, and an empty array when bit 7 is clear and none of the low
            // three bits is set, e.g., a code of 0x00.
            get
            {
                if (!VoltageCode.HasValue)
                {
                    return null;
                }
                // Bit 7 set: the low seven bits give the voltage in tenths of a volt, e.g., 0x8C &
                // 0x7F = 0x0C = 12, returned as a one-element array holding 1.2.
                if ((VoltageCode & 0x80) != 0)
                {
                    return new double[]
                    {
                        (VoltageCode.Value & 0x7F) / 10.0
                    };
                }

                // Bit 7 clear: each of the three low bits marks one supported voltage, so several
                // can be listed at once, e.g., 0x03 gives [3.3, 5.0].
                var voltages = new List<double>();
                if ((VoltageCode & 4) != 0)
                {
                    voltages.Add(2.9);
                }
                if ((VoltageCode & 2) != 0)
                {
                    voltages.Add(3.3);
                }
                if ((VoltageCode & 1) != 0)
                {
                    voltages.Add(5.0);
                }
                // Entries follow the order of the checks (2.9, then 3.3, then 5.0); bits 3 to 6
                // are ignored in this form.
                return voltages.ToArray();
            }
        }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public ushort? ExternalClockInMHz { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public ushort? MaxSpeedInMHz { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public ushort? CurrentSpeedAtBootInMHz { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public byte? Status { get; private set; }

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        public PROCESSOR_UPGRADE? ProcessorUpgrade { get; private set; }

        /// <summary>
        /// Name of the upgrade member, or null when no upgrade byte was read; for 0x0E see the
        /// shared value noted on SOCKET_462.
        /// </summary>
        public string ProcessorUpgradeStr => ProcessorUpgrade?.ToString();

        /// <see cref="https://www.dmtf.org/dsp/DSP0134" />
        /// For ByteLength = 0; Description = Reference to the L1 cache handle for this socket. Set to 0xFFFF if cache information is unknown or does not exist for this socket.
        public ushort? L1CacheHandle { get; private set; }

        /// <summary>
        /// Read from the optional tail, so it is null whenever the table ended before this field.
        /// </summary>
        public ushort? L2CacheHandle { get; private set; }

        public ushort? L3CacheHandle { get; private set; }

        /// <summary>
        /// Serial number, asset tag and part number come from the optional tail and stay null if
        /// ParseRawData stopped earlier.
        /// </summary>
        public string SerialNumber { get; private set; }

        public string AssetTag { get; private set; }

        public string PartNumber { get; private set; }

        /// <summary>
        /// Byte form of the core count; the value 0xFF makes CoreCount use CoreCount2 instead.
        /// </summary>
        public byte? CoreCount1 { get; private set; }

        /// <summary>
        /// Uses CoreCount2 only when the byte is exactly 0xFF, e.g., CoreCount1 = 0xFF with
        /// CoreCount2 = 128 gives 128, while CoreCount1 = 8 gives 8 whatever CoreCount2 holds. If
        /// CoreCount1 is 0xFF but the table ended before CoreCount2, the result is null; a null
        /// CoreCount1 compares unequal to 0xFF and yields null too.
        /// </summary>
        public uint? CoreCount => CoreCount1 == 0xFF ? CoreCount2 : CoreCount1;

        public byte? CoreEnabled1 { get; private set; }

        /// <summary>
        /// Same rule as CoreCount, applied to the enabled cores: 0xFF in the byte defers to
        /// CoreEnabled2.
        /// </summary>
        public uint? CoreEnabled => CoreEnabled1 == 0xFF ? CoreEnabled2 : CoreEnabled1;

        public byte? ThreadCount1 { get; private set; }

        /// <summary>
        /// Same rule for threads, e.g., ThreadCount1 = 16 gives 16 and ThreadCount1 = 0xFF gives
        /// ThreadCount2.
        /// </summary>
        public uint? ThreadCount => ThreadCount1 == 0xFF ? ThreadCount2 : ThreadCount1;

        /// <summary>
        /// Filled from a two-byte read widened to uint; PROCESSOR_CHARACTERISTICS names its bits.
        /// </summary>
        public uint? ProcessorCharacteristics { get; private set; }

        /// <summary>
        /// Wide family code; it matters to ProcessorFamily only when ProcessorFamily1 is 0xFE.
        /// </summary>
        public uint? ProcessorFamily2 { get; private set; }

        /// <summary>
        /// The wide counts are consulted by the computed properties only when the matching byte
        /// field holds 0xFF.
        /// </summary>
        public uint? CoreCount2 { get; private set; }

        public uint? CoreEnabled2 { get; private set; }

        public uint? ThreadCount2 { get; private set; }

        /// <summary>
        /// Has no byte counterpart and is exposed exactly as read.
        /// </summary>
        public uint? ThreadEnabled { get; private set; }

        /// <see cref="https://www.dmtf.org/sites/default/files/standards/documents/DSP0134_3.8.0.pdf" />
        protected override bool ParseRawData()
        {
            // The stream wraps RawData and is the only cursor: no offsets are passed to the Parse
            // helpers, so each call consumes the next field and the call order below must match
            // the structure's layout. Inserting, removing or reordering a read shifts every field
            // after it.
            using (var stream = new MemoryStream(RawData))
            {
                // Socket Designation
                if (!ParseString(stream, out var socketDesignation))
                {
                    // The logged position against the stream length shows how far the data reached
                    // before the read failed.
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Socket Designation at offset {stream.Position}/{stream.Length}");
                    // Fields up to the upgrade byte are required: a failed read here makes the
                    // whole parse fail, with earlier properties already assigned.
                    return false;
                }
                SocketDesignation = socketDesignation;

                // Processor Type
                if (!ParseByte(stream, out var processorType))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Type at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                // Nullable cast of the raw byte with no range check, so an unlisted code is kept
                // as its number.
                ProcessorType = (PROCESSOR_TYPE?)processorType;

                // Processor Family 1
                if (!ParseByte(stream, out var processorFamily1))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Family 1 at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                // Kept as a raw byte; ProcessorFamily interprets it later together with
                // ProcessorFamily2.
                ProcessorFamily1 = processorFamily1;

                // Processor Manufacturer
                if (!ParseString(stream, out var processorManufacturer))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Manufacturer at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                ProcessorManufacturer = processorManufacturer;

                // Processor Id
                if (!ParseULong(stream, out var processorId))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse rocessor ID at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                // The eight-byte processor ID is kept as one ulong with no further decoding.
                ProcessorId = processorId;

                // Processor Version
                if (!ParseString(stream, out var processorVersion))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Version at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                ProcessorVersion = processorVersion;

                // Voltage
                if (!ParseByte(stream, out var voltageCode))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Voltage Code at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                // Stored raw; Voltages decodes it each time it is read.
                VoltageCode = voltageCode;

                // External Clock
                if (!ParseUShort(stream, out var externalClockInMHz))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse External Clock at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                ExternalClockInMHz = externalClockInMHz;

                // Max Speed
                if (!ParseUShort(stream, out var maxSpeedInMHz))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Max Speed at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                MaxSpeedInMHz = maxSpeedInMHz;

                // Current Speed
                if (!ParseUShort(stream, out var currentSpeedAtBootInMHz))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Current Speed at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                CurrentSpeedAtBootInMHz = currentSpeedAtBootInMHz;

                // Processor Status
                if (!ParseByte(stream, out var status))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Status at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                // Stored raw; the STATUS enum describes its bit layout.
                Status = status;

                // Processor Upgrade
                if (!ParseByte(stream, out var processorUpgrade))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Upgrade Type at offset {stream.Position}/{stream.Length}");
                    return false;
                }
                // Cast without a range check, like the processor type.
                ProcessorUpgrade = (PROCESSOR_UPGRADE?)processorUpgrade;

                // L1 Cache Handle
                if (!ParseUShort(stream, out var l1CacheHandle))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse L1 Cache Handle at offset {stream.Position}/{stream.Length}");
                    // From the L1 cache handle onward the fields are optional: a failed read is
                    // logged, yet the method returns true, so the table still counts as parsed,
                    // with earlier properties set and this and every later property left null.
                    return true;
                }
                L1CacheHandle = l1CacheHandle;

                // L2 Cache Handle
                if (!ParseUShort(stream, out var l2CacheHandle))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse L2 Cache Handle at offset {stream.Position}/{stream.Length}");
                    // Same early exit; of the tail only L1CacheHandle is kept.
                    return true;
                }
                L2CacheHandle = l2CacheHandle;

                // L3 Cache Handle
                if (!ParseUShort(stream, out var l3CacheHandle))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse L3 Cache Handle at offset {stream.Position}/{stream.Length}");
                    // Same early exit, leaving the L3 handle and everything after it null.
                    return true;
                }
                L3CacheHandle = l3CacheHandle;

                // Processor S/N
                if (!ParseString(stream, out var serialNumber))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Serial Number at offset {stream.Position}/{stream.Length}");
                    // Same early exit, leaving the string fields and all counts null.
                    return true;
                }
                SerialNumber = serialNumber;

                // Asset TAG
                if (!ParseString(stream, out var assetTag))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Asset TAG at offset {stream.Position}/{stream.Length}");
                    return true;
                }
                AssetTag = assetTag;

                // Part Number
                if (!ParseString(stream, out var partNumber))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Part Number at offset {stream.Position}/{stream.Length}");
                    return true;
                }
                PartNumber = partNumber;

                // Core Count 1
                if (!ParseByte(stream, out var coreCount1))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse CoreCount1 at offset {stream.Position}/{stream.Length}");
                    // Exit here leaves CoreCount1 null, so CoreCount, CoreEnabled and ThreadCount
                    // all return null.
                    return true;
                }
                CoreCount1 = coreCount1;

                // Core Enabled 1
                if (!ParseByte(stream, out var coreEnabled1))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse CoreEnabled1 at offset {stream.Position}/{stream.Length}");
                    return true;
                }
                CoreEnabled1 = coreEnabled1;

                // Thread Count 1
                if (!ParseByte(stream, out var threadCount1))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse ThreadCount1 at offset {stream.Position}/{stream.Length}");
                    return true;
                }
                // Once this byte is read, ThreadCount can be resolved unless it is 0xFF and the
                // wide field below is never reached.
                ThreadCount1 = threadCount1;

                // Processor Characteristics
                if (!ParseUShort(stream, out var processorCharacteristics))
                {
                    // Read with ParseUShort as two bytes, then widened into the uint property.
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse Processor Characteristics at offset {stream.Position}/{stream.Length}");
                    return true;
                }
                ProcessorCharacteristics = processorCharacteristics;

                // Processor Family 2
                if (!ParseUShort(stream, out var processorFamily2))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse ProcessorFamily2 at offset {stream.Position}/{stream.Length}");
                    // Exit here leaves ProcessorFamily2 null, so ProcessorFamily returns null when
                    // ProcessorFamily1 is 0xFE.
                    return true;
                }
                ProcessorFamily2 = processorFamily2;

                // Core Count 2
                if (!ParseUShort(stream, out var coreCount2))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse CoreCount2 at offset {stream.Position}/{stream.Length}");
                    // Exit here leaves CoreCount2 null, so CoreCount is null only when CoreCount1
                    // is 0xFF; a smaller byte value still resolves.
                    return true;
                }
                CoreCount2 = coreCount2;

                // Core Enabled 2
                if (!ParseUShort(stream, out var coreEnabled2))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse CoreEnabled2 at offset {stream.Position}/{stream.Length}");
                    // Same fallback effect for CoreEnabled when CoreEnabled1 is 0xFF.
                    return true;
                }
                CoreEnabled2 = coreEnabled2;

                // Thread Count 2
                if (!ParseUShort(stream, out var threadCount2))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse ThreadCount2 at offset {stream.Position}/{stream.Length}");
                    // Same fallback effect for ThreadCount when ThreadCount1 is 0xFF.
                    return true;
                }
                ThreadCount2 = threadCount2;

                // Thread Enabled
                if (!ParseUShort(stream, out var threadEnabled))
                {
                    Logger.Instance.Log(LogLevel.ERROR, $"ERROR: Failed to parse ThreadEnabled at offset {stream.Position}/{stream.Length}");
                    // Last field read; a failure here loses only ThreadEnabled.
                    return true;
                }
                ThreadEnabled = threadEnabled;
            }

            // Reached after every field, including the optional tail, was read; any bytes beyond
            // ThreadEnabled are left unread.
            return true;
        }
    }
}
