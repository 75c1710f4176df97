/*
 * Reads one SMBIOS structure from a memory stream: the four header bytes (type, length, handle),
 * the rest of the formatted area as raw bytes, then the string set that follows, leaving the
 * stream at the start of the next structure. Parse builds a generic instance, and ConvertTo then
 * copies its header, raw bytes and strings into a derived type whose Type matches before calling
 * that type's ParseRawData override to decode the fields. The protected Parse helpers check how
 * many bytes are left before each read. On a short read they log and return false rather than
 * throw, so derived parsers can chain them and stop at the first failure. String fields are
 * one-byte indices into the string table, where index 0 is an empty string.
 */
using CommonUtils.OsDebugLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace WixInstaller.SystemInformation.SubProviders.SmBiosTables
{
    //Only header fields will be parsed as part of BaseSmBios and RawData will store the rest of the data
    //	//RawData is parsed based on type
    public class BaseSmBiosTable
    {
        /// <summary>
        /// Virtual so each derived type can return a fixed type number. ConvertTo compares a fresh
        /// derived instance's value with the one Parse read to choose the layout. The private
        /// setter only has an effect on instances whose Type is not overridden, such as those Parse
        /// builds.
        /// </summary>
        public virtual byte Type { get; private set; }
        /// <summary>
        /// Length of the formatted area including the four header bytes, as read from the stream.
        /// The string set after it is not counted.
        /// </summary>
        public byte Length { get; private set; }

        public UInt16 Handle { get; private set; }
        /// <summary>
        /// Formatted bytes after the header, Length minus 4 of them. It stays null when Length is
        /// below 4. ConvertTo hands this same array to the derived instance, which reads its fields
        /// from it.
        /// </summary>
        protected byte[] RawData;

        /// <summary>
        /// Strings that follow the formatted area, with an empty string put at index 0 so a
        /// one-byte index from the structure can be used directly. For example, index 2 gives the
        /// second string read.
        /// </summary>
        protected string[] stringTable;


        /// <summary>
        /// Reads in stream order: type byte, length byte, little-endian handle, Length - 4 raw
        /// bytes, then the string set. Any short read logs and returns null, and the stream is left
        /// wherever the failed step stopped. Example: Length 0x1B reads 23 raw bytes after the 4
        /// header bytes.
        /// </summary>
        public static BaseSmBiosTable Parse(MemoryStream ms)
        {
            BaseSmBiosTable b = new BaseSmBiosTable();
            byte? byteData;
            ushort? shortData;
            if (!ParseByte(ms, out byteData))
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse type byte at offset {0}/{1}",
                    ms.Position, ms.Length));
                return null;
            }
            b.Type = byteData.Value;

            if (!ParseByte(ms, out byteData))
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse length byte at offset {0}/{1}",
                    ms.Position, ms.Length));
                return null;
            }
            b.Length = byteData.Value;
            
            if (!ParseUShort(ms, out shortData))
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse handle ushort at offset {0}/{1}",
                    ms.Position, ms.Length));
                return null;
            }
            b.Handle = shortData.Value;

            // A Length below 4 would make the raw byte count negative, so the raw read is skipped
            // and RawData stays null. The string set is still read.
            if (b.Length >= 4)
            {
                byte[] arrayData;
                if (!ParseByteArray(ms, b.Length - 0x04, out arrayData))
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse raw data at offset {0}/{1}",
                        ms.Position, ms.Length));
                    return null;
                }
                b.RawData = arrayData;
            }

            // The string set follows directly after the formatted area. Reading it moves the
            // stream to the byte after the structure, so a further Parse call starts at the next
            // structure.
            string[] sa = ReadStringTable(ms);
            if (sa == null)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse string table at offset {0}/{1}",
                   ms.Position, ms.Length));
                return null;
            }
            b.stringTable = sa;

            return b;
        }

        /// <summary>
        /// Formats bytes as upper-case two-digit hex separated by spaces, for log messages. For
        /// example, {0x0A, 0xFF} gives "0A FF", and null or empty input gives an empty string.
        /// </summary>
        private static string dumpByteArrayAsHex(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "";
            var sb = new StringBuilder();
            sb.Append(string.Format("{0:X02}", data[0]));
            for (int i = 1; i < data.Length; i++)
            {
                sb.Append(string.Format(" {0:X02}", data[i]));
            }
            return sb.ToString();
        }

        private string dumpRawDataAsHex()
        {
            return dumpByteArrayAsHex(RawData);
        }

        /// <summary>
        /// Reads one byte and steps the stream back one so the next read sees the same byte. At end
        /// of stream ReadByte throws EndOfStreamException, which ReadStringTable catches.
        /// </summary>
        private static byte PeekByte(BinaryReader br)
        {
            byte data = br.ReadByte();
            br.BaseStream.Position -= 1;
            return data;
        }

        /// <summary>
        /// Collects bytes up to a zero byte, which is consumed but not kept, and decodes them as
        /// UTF-8. An immediate zero yields an empty string. If decoding throws, the bytes are
        /// logged as hex and an empty string is returned. Running past the end throws
        /// EndOfStreamException to the caller.
        /// </summary>
        private static string ReadString(BinaryReader br)
        {
            IList<byte> byteList = new List<byte>();
            for (byte data = br.ReadByte(); data != 0x00; data = br.ReadByte())
            {
                if (data != 0x00)
                    byteList.Add(data);
            }
            var bytes = byteList.ToArray();
            try
            {
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception e)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("Error: Failed to convert UTF-8 string from buffer: [{0}]. Exception: {1}",
                    dumpByteArrayAsHex(bytes), e));
                return "";
            }
        }

        /// <summary>
        /// The set is a run of zero-terminated strings closed by one extra zero byte. After each
        /// string the next byte is peeked: a zero ends the set and is consumed. A set with no
        /// strings is just two zeros; the first one reads as an empty string, giving ["", ""]. Any
        /// exception, including running off the end, logs and returns null.
        /// </summary>
        private static string[] ReadStringTable(MemoryStream ms)
        {
            try
            {
                // leaveOpen is true so disposing the reader does not close the caller's stream,
                // and the position it advanced stays in effect. Each Parse helper below creates
                // its reader the same way.
                using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
                {
                    IList<string> stringList = new List<string>();
                    stringList.Add("");
                    do
                    {
                        string str = ReadString(br);
                        stringList.Add(str);
                    }
                    while (PeekByte(br) != 0x00);
                    // Consumes the closing zero so the stream ends up just past the string set.
                    br.ReadByte();
                    return stringList.ToArray();
                }
            }
            catch (EndOfStreamException eose)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while trying to read string table: {0}",
                    eose));
                return null;
            }
            catch (Exception e)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to read string table. Exception: {0}",
                    e));
                return null;
            }
        }

        /// <summary>
        /// Builds a T and checks that its fixed Type matches the type byte Parse read. It copies
        /// the header, passes on the same RawData and string table arrays without copying them, and
        /// then lets T decode RawData. A type mismatch or a failed ParseRawData logs and returns
        /// null. Example: ConvertTo&lt;Type1SmBiosTable&gt;() on a structure whose type byte is 2
        /// fails at the type check.
        /// </summary>
        public T ConvertTo<T>() where T: BaseSmBiosTable, new()
        {
            T b = new T();
            if (this.Type != b.Type)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to convert to derived SmBiosTable type={0}, expected type={1}",
                    Type, b.Type));
                return default(T);
            }
            b.Length = this.Length;
            b.Handle = this.Handle;
            b.RawData = this.RawData;
            b.stringTable = this.stringTable;
            if (!b.ParseRawData())
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: Failed to parse RawData [{0}]",
                    dumpRawDataAsHex()));
                return default(T);
            }
            return b;
        }

        /// <summary>
        /// The base layout has no fields beyond the header, so it reports success. Derived types
        /// override it to read their fields from RawData and stringTable, both of which ConvertTo
        /// sets beforehand.
        /// </summary>
        protected virtual bool ParseRawData()
        {
            return true;
        }

        /// <summary>
        /// Checks that at least one byte remains, so the reader never hits the end of the stream.
        /// On failure the out value is null and false is returned; on success the stream has moved
        /// past the byte.
        /// </summary>
        protected static bool ParseByte(MemoryStream ms, out byte? byteData)
        {
            if (ms.Length - ms.Position < sizeof(byte))
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while reading byte from memory stream at offset {0}/{1}",
                    ms.Position, ms.Length));
                byteData = null;
                return false;
            }
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
            {
                byteData = br.ReadByte();
            }
            return true;
        }

        /// <summary>
        /// ParseUShort, ParseUInt and ParseULong follow ParseByte's pattern for 2-, 4- and 8-byte
        /// little-endian values, comparing the remaining byte count against the type's size.
        /// </summary>
        protected static bool ParseUShort(MemoryStream ms, out UInt16? ushortData)
        {
            if (ms.Length - ms.Position < sizeof(UInt16))
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while reading ushort from memory stream at offset {0}/{1}",
                    ms.Position, ms.Length));
                ushortData = null;
                return false;
            }
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
            {
                ushortData = br.ReadUInt16();
            }
            return true;
        }

        protected static bool ParseUInt(MemoryStream ms, out UInt32? uintData)
        {
            if (ms.Length - ms.Position < sizeof(UInt32))
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while reading uint from memory stream at offset {0}/{1}",
                    ms.Position, ms.Length));
                uintData = null;
                return false;
            }
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
            {
                uintData = br.ReadUInt32();
            }
            return true;
        }

        protected static bool ParseULong(MemoryStream ms, out UInt64? ulongData)
        {
            if (ms.Length - ms.Position < sizeof(UInt64))
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while reading ulong from memory stream at offset {0}/{1}",
                    ms.Position, ms.Length));
                ulongData = null;
                return false;
            }
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
            {
                ulongData = br.ReadUInt64();
            }
            return true;
        }

        /// <summary>
        /// A zero length returns an empty array without touching the stream. Otherwise the
        /// remaining bytes must cover the whole length, or nothing is read.
        /// </summary>
        protected static bool ParseByteArray(MemoryStream ms, int length, out byte[] byteArrayData)
        {
            if (length == 0)
            {
                byteArrayData = new byte[0];
                return true;
            }
            if (ms.Length - ms.Position < length)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while reading byte array of length {0} from memory stream at offset {1}/{2}",
                    length, ms.Position, ms.Length));
                byteArrayData = null;
                return false;
            }
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
            {
                byteArrayData = br.ReadBytes(length);
            }
            return true;
        }

        /// <summary>
        /// Reads length consecutive little-endian 16-bit words. The space check halves the
        /// remaining byte count and drops an odd byte: with 5 bytes left only 2 words fit, so a
        /// length of 3 fails before anything is read.
        /// </summary>
        protected static bool ParseUShortArray(MemoryStream ms, int length, out UInt16[] ushortArrayData)
        {
            if (length == 0)
            {
                ushortArrayData = new UInt16[0];
                return true;
            }
            if ((ms.Length - ms.Position)/2 < length)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while reading word array of length {0} from memory stream at offset {1}/{2}",
                    length, ms.Position, ms.Length));
                ushortArrayData = null;
                return false;
            }
            ushortArrayData = new UInt16[length];
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
            {
                for (int i = 0; i < length; i++)
                    ushortArrayData[i] = br.ReadUInt16();
            }
            return true;
        }

        /// <summary>
        /// Reads a one-byte index and returns that entry of the string table, so index 0 yields the
        /// empty placeholder. It is an instance method because it needs stringTable, which a
        /// derived object only has once ConvertTo has copied it. An index at or beyond the table
        /// size logs and fails, with the index byte already consumed.
        /// </summary>
        protected bool ParseString(MemoryStream ms, out string stringData)
        {
            if (ms.Length - ms.Position < sizeof(byte))
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while reading string index from memory stream at offset {0}/{1}",
                    ms.Position, ms.Length));
                stringData = null;
                return false;
            }
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
            {
                byte stringIndex = br.ReadByte();
                if (stringIndex >= stringTable.Length)
                {
                    Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: String index ({0}) exceeds string table size ({1}) (index from offset {2}/{3})",
                        stringIndex, stringTable.Length, ms.Position, ms.Length));
                    stringData = null;
                    return false;
                }
                stringData = stringTable[stringIndex];
            }
            return true;
        }

        /// <summary>
        /// Needs 16 bytes: a 32-bit field and two 16-bit little-endian fields, then 8 bytes in
        /// order. Passing these to the Guid(int, short, short, byte[]) constructor gives the same
        /// value as Guid's 16-byte constructor on those bytes.
        /// </summary>
        protected static bool ParseGuid(MemoryStream ms, out Guid? guidData)
        {
            if (ms.Length - ms.Position < 16)
            {
                Logger.Instance.Log(LogLevel.ERROR, string.Format("ERROR: EOF while reading GUID from memory stream at offset {0}/{1}",
                    ms.Position, ms.Length));
                guidData = null;
                return false;
            }
            using (BinaryReader br = new BinaryReader(ms, Encoding.UTF8, true))
            {
                int a = br.ReadInt32();
                short b = br.ReadInt16();
                short c = br.ReadInt16();
                byte[] d = br.ReadBytes(8);
                guidData = new Guid(a, b, c, d);
            }
            return true;
        }
    }
}
