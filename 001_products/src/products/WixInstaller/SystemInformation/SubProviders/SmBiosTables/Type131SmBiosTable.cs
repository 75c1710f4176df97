/*
 * Decodes the formatted bytes of a type 131 structure into fixed-width capability fields, read one
 * after another from RawData in a single pass. ParseRawData first requires a Length of at least
 * 64, which leaves 60 raw bytes, exactly what the reads below consume (4 + 8 + 8 + 3×4 + 4 + 3×4 +
 * 4 + 4 + 4). Any failed read, or a structure identifier other than the vPro constant, logs an
 * error and returns false, so ConvertTo yields null and no partly filled object reaches its
 * caller.
 */
using CommonUtils.OsDebugLog;
using System;
using System.IO;

namespace WixInstaller.SystemInformation.SubProviders.SmBiosTables
{
    public class Type131SmBiosTable : BaseSmBiosTable
    {
        /// <summary>
        /// Fixed type number that ConvertTo checks against the parsed header before calling
        /// ParseRawData.
        /// </summary>
        public override byte Type => 131;
        /// <summary>
        /// 0x40 = 64 bytes including the 4-byte header. Below this the fields could not all be
        /// present, so parsing is refused before any read.
        /// </summary>
        private const byte MIN_LENGTH = 0x40;
        /// <summary>
        /// Value the structure identifier field must equal, compared against a little-endian 32-bit
        /// read of those four bytes.
        /// </summary>
        private const UInt32 vPro = 0x6F725076;
        [Flags]
        public enum CSME_PLATFORM_CAPABILITIES : UInt32
        {
            INTEL_CSME_ENABLED = 0x00000001,
            INTEL_AMT = 0x00000008,
            INTEL_STANDARD_MANAGEABILITY = 0x00000010,
            KVM_ENABLED = 0x00002000,
            KVM_SUPPORTED = 0x00004000,
            LOCAL_WAKEUP_TIMER_SUPPORTED = 0x00008000
        }

        /// <summary>
        /// Nullable so an instance whose parse never reached a field reports no value rather than
        /// zero.
        /// </summary>
        public UInt32? CpuCapability { get; private set; }
        public UInt64? Reserved1 { get; private set; }
        public UInt64? PchCapability { get; private set; }

        /// <summary>
        /// Three 32-bit words each, in stream order. Each group is filled into a local array first,
        /// so the property is set only after all three reads succeed.
        /// </summary>
        public UInt32[] CsmePlatformCapabilities { get; private set; }
        public UInt32? CsmePlatformConfigurationState { get; private set; }

        public UInt32[] NetworkDeviceLan { get; private set; }

        public UInt32? BiosSecurityCapabilities { get; private set; }

        public UInt32? StructureIdentifier { get; private set; }
        public UInt32? Reserved2 { get; private set; }


        protected override bool ParseRawData()
        {
            if (Length < MIN_LENGTH)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse Type {0} RawData. Unexpected Length ({1}), expected >= {2}",
                    Type, Length, MIN_LENGTH));
                return false;
            }
            // A new stream over RawData starts at offset 0, which is the byte right after the
            // handle.
            using (MemoryStream ms = new MemoryStream(RawData))
            {
                UInt32? uintData;
                if (!ParseUInt(ms, out uintData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse CPU capability at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                CpuCapability = uintData;

                UInt64? ulongData;
                if (!ParseULong(ms, out ulongData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse reserved1 at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                Reserved1 = ulongData;

                if (!ParseULong(ms, out ulongData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse PchCapability at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                PchCapability = ulongData;

                UInt32[] _csmePlatformCapabilities = new UInt32[3];
                for (int idx = 0; idx < _csmePlatformCapabilities.Length; idx++)
                {
                    UInt32? data;
                    if (!ParseUInt(ms, out data) || !data.HasValue)
                    {
                        Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse csmePlatformCapability[{0}] at offset {1}/{2}",
                            idx, ms.Position, ms.Length));
                        return false;
                    }
                    _csmePlatformCapabilities[idx] = data.Value;
                }
                CsmePlatformCapabilities = _csmePlatformCapabilities;

                UInt32? _csmePlatformConfigurationState;
                if (!ParseUInt(ms, out _csmePlatformConfigurationState))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse CsmePlatformConfigurationState at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                CsmePlatformConfigurationState = _csmePlatformConfigurationState;

                var _networkDeviceLan = new UInt32[3];
                for (int idx = 0; idx < _networkDeviceLan.Length; idx++)
                {
                    UInt32? data;
                    if (!ParseUInt(ms, out data) || !data.HasValue)
                    {
                        Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse networkDeviceLan[{0}] at offset {1}/{2}",
                            idx, ms.Position, ms.Length));
                        return false;
                    }
                    _networkDeviceLan[idx] = data.Value;
                }
                NetworkDeviceLan = _networkDeviceLan;

                UInt32? _biosSecurityCapabilities;
                if (!ParseUInt(ms, out _biosSecurityCapabilities))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse biosSecurityCapabilities at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                BiosSecurityCapabilities = _biosSecurityCapabilities;

                UInt32? _structureIdentifier;
                if (!ParseUInt(ms, out _structureIdentifier))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse structureIdentifier at offset {0}/{1}",
                       ms.Position, ms.Length));
                    return false;
                }
                // ?? 0 maps a null to 0, which cannot equal the constant. A mismatch fails the
                // whole conversion. The properties before it are already set on this instance, but
                // ConvertTo discards the instance by returning null.
                if ((_structureIdentifier ?? 0) != vPro)
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Structure identifier is not 'vPro' (got 0x{0:X08}, expected 0x{1:X08}) at offset {2}/{3}",
                        _structureIdentifier, vPro, ms.Position, ms.Length));
                    return false;
                }
                StructureIdentifier = _structureIdentifier;

                UInt32? _reserved;
                // Final 4 bytes. With Length exactly 64 the stream is at its end after this read,
                // and any extra bytes in a longer structure are left unread.
                if (!ParseUInt(ms, out _reserved))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse reserved2 at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return false;
                }
                Reserved2 = _reserved;

            }
            return true;
        }
    }
}
