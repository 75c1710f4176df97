/*
 * Builds raw SMBIOS structures for tests that feed firmware tables to the code under test. Table
 * lays out the four header bytes, then the formatted area, then the string set. Type1, Type2 and
 * Type4 refer to their strings by index, where 1 is the first string passed to Table. Type131
 * takes the CSME capabilities and the structure identifier at fixed offsets.
 */
namespace CommonIcpsKillerBa.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    // SMBIOS structures as firmware lays them out: type, length, handle, the formatted area, then the strings.
    internal static class SmBiosData
    {
        /// <summary>
        /// The length byte counts the header and the formatted area but not the strings; the two
        /// handle bytes are fixed, so every structure built here has the same handle.
        /// </summary>
        public static byte[] Table(byte type, byte[] formatted, params string[] strings)
        {
            var bytes = new List<byte> { type, (byte)(4 + formatted.Length), 0x00, 0x10 };
            bytes.AddRange(formatted);
            foreach (var text in strings)
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(text));
                bytes.Add(0);
            }

            // Each string ends with its own zero, and one more zero ends the set: for strings A
            // and B the tail is A, 0, B, 0, 0.
            bytes.Add(0);
            // A structure with no strings still needs two zeros after its formatted area, as
            // Type131's does.
            if (strings.Length == 0)
            {
                bytes.Add(0);
            }

            return bytes.ToArray();
        }

        /// <summary>Strings 1 to 6: manufacturer, product, version, serial number, SKU, family.</summary>
        public static byte[] Type1(string manufacturer, string product, string sku)
        {
            // Four string indices, a zeroed 16-byte UUID, one more byte, then the SKU and family
            // indices: 23 bytes, giving a length of 4 + 23 = 27.
            var formatted = new byte[] { 1, 2, 3, 4 }.Concat(new byte[16]).Concat(new byte[] { 0x06, 5, 6 }).ToArray();
            return Table(1, formatted, manufacturer, product, "1.0", "SN123", sku, "Family");
        }

        /// <summary>Strings 1 to 3: manufacturer, product, version.</summary>
        public static byte[] Type2(string manufacturer, string product, byte boardType)
        {
            // Index 0 means no string, so only three strings follow; boardType lands at offset 4 +
            // 9 = 13 of the structure.
            var formatted = new byte[] { 1, 2, 3, 0, 0, 0x01, 0, 0x00, 0x00, boardType, 0 };
            return Table(2, formatted, manufacturer, product, "A01");
        }

        /// <summary>Strings 1 to 3: socket, manufacturer, version; family 0xFE defers to the second family field.</summary>
        public static byte[] Type4(byte processorType, byte family, ulong processorId, byte coreCount, ushort family2)
        {
            // The socket is string 1 and the manufacturer string 2; the processor ID follows as
            // eight little-endian bytes.
            var formatted = new List<byte> { 1, processorType, family, 2 };
            formatted.AddRange(BitConverter.GetBytes(processorId));
            formatted.AddRange(new byte[] { 3, 0x8A, 0x64, 0x00, 0x10, 0x0E, 0x10, 0x0E, 0x41, 0x01 });
            formatted.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0 });
            // The core count is written twice, and the thread count as twice the core count: 8
            // cores give 16 threads.
            formatted.AddRange(new byte[] { coreCount, coreCount, (byte)(coreCount * 2), 0xFC, 0x00 });
            formatted.AddRange(BitConverter.GetBytes(family2));
            formatted.AddRange(new byte[8]);
            return Table(4, formatted.ToArray(), "CPU0", "Intel(R) Corporation", "Intel(R) Core(TM) Ultra 7");
        }

        /// <summary>The Intel vPro table: CSME platform capabilities, then the 'vPro' signature where given.</summary>
        public static byte[] Type131(uint csmeCapabilities, uint structureIdentifier)
        {
            // The capabilities start at offset 4 + 20 = 24 and the structure identifier at 4 + 52
            // = 56; the formatted area is 60 bytes long, so the length is 64.
            var formatted = new List<byte>(new byte[20]);
            formatted.AddRange(BitConverter.GetBytes(csmeCapabilities));
            formatted.AddRange(new byte[28]);
            formatted.AddRange(BitConverter.GetBytes(structureIdentifier));
            formatted.AddRange(new byte[4]);
            return Table(131, formatted.ToArray());
        }

        /// <summary>
        /// Passed as Type131's structureIdentifier where the signature is wanted; any other value
        /// builds the table without it.
        /// </summary>
        public const uint VPRO_SIGNATURE = 0x6F725076;
    }
}
