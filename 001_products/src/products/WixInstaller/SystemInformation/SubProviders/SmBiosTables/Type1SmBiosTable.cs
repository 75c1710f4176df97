/*
 * Decodes the formatted bytes of a type 1 structure, read from RawData in order: four string
 * indices, a 16-byte UUID, a wake-up byte and two more string indices. The first four strings are
 * required: if one fails, the method returns false and ConvertTo yields null. From the UUID onward
 * a failed read is logged but still returns true, so a shorter structure converts with the later
 * properties left null. Example: 4 raw bytes (Length 8) set the four strings and leave Uuid,
 * WakeUpType, SkuNumber and Family null.
 */
using CommonUtils.OsDebugLog;
using System;
using System.IO;

namespace WixInstaller.SystemInformation.SubProviders.SmBiosTables
{
    public class Type1SmBiosTable : BaseSmBiosTable
    {
        /// <summary>
        /// Type number that ConvertTo matches against the header.
        /// </summary>
        public override byte Type => 1;

        public enum WAKE_UP_TYPE : byte
        {
            RESERVED = 0x00,
            OTHER = 0x01,
            UNKNOWN = 0x02,
            APM_TIMER = 0x03,
            MODEM_RING = 0x04,
            LAN_REMOTE = 0x05,
            POWER_SWITCH = 0x06,
            PCI_PME = 0x07,
            AC_POWER_RESTORED = 0x08
        }

        public string Manufacturer { get; private set; }
        public string ProductName { get; private set; }
        public string Version { get; private set; }
        public string SerialNumber { get; private set; }
        /// <summary>
        /// Nullable so a field the structure is too short to hold stays null rather than reading as
        /// an all-zero GUID.
        /// </summary>
        public Guid? Uuid { get; private set; }
        public WAKE_UP_TYPE? WakeUpType { get; private set; }
        public string SkuNumber { get; private set; }
        public string Family { get; private set; }

        protected override bool ParseRawData()
        {
            // String indices and the UUID are read from offset 0 of RawData, the byte after the
            // handle.
            using (MemoryStream ms = new MemoryStream(RawData))
            {
                string stringData;
                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse System Vendor at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                Manufacturer = stringData;

                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse System Name at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                ProductName = stringData;

                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse System Version at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                Version = stringData;

                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse System Serial Number at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                SerialNumber = stringData;

                Guid? guidData;
                // The UUID occupies offsets 4 to 19 of RawData. If fewer than 16 bytes remain,
                // parsing ends here and still reports success.
                if (!ParseGuid(ms, out guidData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse UUID at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return true;
                }
                Uuid = guidData;

                byte? byteData;
                if (!ParseByte(ms, out byteData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse WAKE_UP_TYPE at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return true;
                }
                // Cast without a range check, so a byte such as 0x0A is kept as a WAKE_UP_TYPE
                // value with no name.
                WakeUpType = (WAKE_UP_TYPE?)byteData;

                // Offsets 21 and 22 hold the last two indices, so the full set of fields needs 23
                // raw bytes, which is a Length of 27.
                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse System SKU at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return true;
                }
                SkuNumber = stringData;

                if (!ParseString(ms, out stringData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse System Family at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return true;
                }
                Family = stringData;
                return true;
            }
        }
    }
}
