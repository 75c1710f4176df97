/*
 * Decodes the formatted bytes of a type 2 structure in a fixed order: five string indices, a
 * feature flag byte, a location string index, a 16-bit chassis handle, a board type byte, then a
 * count byte followed by that many 16-bit handles. Every field is required; the first failed read
 * logs and returns false, so ConvertTo yields null. The raw bytes needed are 11 plus 2 per
 * contained handle, so a count of 2 needs 15 bytes and a Length of 19. FeatureFlagsStr and
 * BoardTypeStr give the stored enum values as text, or null while unset.
 */
using CommonUtils.OsDebugLog;
using System;
using System.IO;

namespace WixInstaller.SystemInformation.SubProviders.SmBiosTables
{
    public class Type2SmBiosTable : BaseSmBiosTable
    {
        /// <summary>
        /// Type number that ConvertTo matches against the header.
        /// </summary>
        public override byte Type => 2;

        /// <summary>
        /// Bit masks over the feature byte. RESERVED names the top three bits together.
        /// </summary>
        [Flags]
        public enum FEATURE_FLAGS : byte
        {
            IS_HOSTING_BOARD = 0x01,
            REQUIRES_DAUGHTER_BOARD = 0x02,
            IS_REMOVABLE = 0x04,
            IS_REPLACEABLE = 0x08,
            IS_HOT_SWAPPABLE = 0x10,
            RESERVED = 0xe0
        }

        public enum BOARD_TYPE : byte
        {
            UNKNOWN = 0x01,
            OTHER = 0x02,
            SERVER_BLADE = 0x03,
            CONNECTIVITY_SWITCH = 0x04,
            SYSTEM_MANAGEMENT_MODULE = 0x05,
            PROCESSOR_MODULE = 0x06,
            IO_MODULE = 0x07,
            MEMORY_MODULE = 0x08,
            DAUGHTER_BOARD = 0x09,
            MOTHER_BOARD = 0x0A,
            PROCESSOR_MEMORY_MODULE = 0x0B,
            PROCESSOR_IO_MODULE = 0x0C,
            INTERCONNECT_BOARD = 0x0D
        }

        public string Manufacturer { get; private set; }
        public string Product { get; private set; }
        public string Version { get; private set; }
        public string SerialNumber { get; private set; }
        public string AssetTag { get; private set; }
        public FEATURE_FLAGS? FeatureFlags { get; private set; }
        /// <summary>
        /// ToString on a [Flags] value lists the named bits that are set. For example, 0x09 gives
        /// "IS_HOSTING_BOARD, IS_REPLACEABLE".
        /// </summary>
        public string FeatureFlagsStr => FeatureFlags?.ToString();
        public string LocationInChassis { get; private set; }
        public UInt16? ChassisHandle { get; private set; }
        public BOARD_TYPE? BoardType { get; private set; }
        /// <summary>
        /// A byte not in BOARD_TYPE is stored as is and prints as its number, so 0x0E gives "14".
        /// </summary>
        public string BoardTypeStr => BoardType?.ToString();
        /// <summary>
        /// Handles read from the tail of RawData. The array is empty when the count byte is 0.
        /// </summary>
        public UInt16[] ContainedObjectHandles { get; private set; }

        protected override bool ParseRawData()
        {
            // Reading starts at offset 0 of RawData, the byte after the handle. The five string
            // indices take offsets 0 to 4.
            using (MemoryStream ms = new MemoryStream(RawData))
            {
                string stringData;
                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard Manufacturer at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                Manufacturer = stringData;

                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard Product at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                Product = stringData;

                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard Version at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                Version = stringData;

                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard SerialNumber at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                SerialNumber = stringData;

                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard AssetTag at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                AssetTag = stringData;

                byte? byteData;
                if (!ParseByte(ms, out byteData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard FeatureFlags at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                // Cast without masking, so the reserved bits keep whatever the byte held.
                FeatureFlags = (FEATURE_FLAGS?)byteData;
                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard LocaltionInChassis at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                LocationInChassis = stringData;

                UInt16? ushortData;
                if (!ParseUShort(ms, out ushortData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard ChassisHandle at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                // A 16-bit little-endian value at offsets 7 and 8, taken as is; it is not resolved
                // against any other structure here.
                ChassisHandle = ushortData;

                if (!ParseByte(ms, out byteData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard BoardType at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                BoardType = (BOARD_TYPE?)byteData;

                UInt16[] ushortArrayData;
                byte? numContainedObjectHandles;
                // Number of 16-bit handles that follow; it decides how many bytes the next read
                // consumes.
                if (!ParseByte(ms, out numContainedObjectHandles))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Baseboard number of contained object handles at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                // The count is non-null here because ParseByte succeeded. A count of 0 returns an
                // empty array without a length check. Otherwise 2 × count bytes must remain; for
                // example, a count of 3 with 5 bytes left fails.
                if (!ParseUShortArray(ms, numContainedObjectHandles ?? default(byte) , out ushortArrayData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to  Baseboard ContainedObjectHandles at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                ContainedObjectHandles = ushortArrayData;
            }
            return true;
        }
    }
}
