/*
 * Tests SMBIOS table parsing. Raw bytes built by SmBiosData go through BaseSmBiosTable.Parse, and
 * ConvertTo then turns the generic table into a typed one. Each test checks either the typed
 * fields or that one of the two steps gives null.
 */
namespace CommonIcpsKillerBa.Tests
{
    using System.IO;
    using WixInstaller.SystemInformation.SubProviders.SmBiosTables;
    using Xunit;

    public class SmBiosTableTests
    {
        /// <summary>
        /// The null-conditional skips ConvertTo when Parse returns null, so a null result can come
        /// from either parsing or conversion.
        /// </summary>
        private static T Convert<T>(byte[] data) where T : BaseSmBiosTable, new()
        {
            return BaseSmBiosTable.Parse(new MemoryStream(data))?.ConvertTo<T>();
        }

        [Fact]
        public void Type1TableGivesManufacturerProductAndSku()
        {
            var table = Convert<Type1SmBiosTable>(SmBiosData.Type1("Torritix Inc.", "Latitude 7490", "0817"));

            Assert.Equal("Torritix Inc.", table.Manufacturer);
            Assert.Equal("Latitude 7490", table.ProductName);
            Assert.Equal("0817", table.SkuNumber);
        }

        [Theory]
        [InlineData(10)] // inside the formatted area
        [InlineData(40)] // inside the strings
        public void TruncatedTableIsNotParsed(int length)
        {
            var data = SmBiosData.Type1("Torritix Inc.", "Latitude 7490", "0817");

            // The MemoryStream exposes only the first length bytes, so the table ends partway
            // through.
            Assert.Null(BaseSmBiosTable.Parse(new MemoryStream(data, 0, length)));
        }

        [Fact]
        public void StringIndexPastTheStringsFailsTheConversion()
        {
            var data = SmBiosData.Type1("Torritix Inc.", "Latitude 7490", "0817");
            data[4] = 7; // manufacturer: string 7 of 6

            Assert.Null(Convert<Type1SmBiosTable>(data));
        }

        [Fact]
        public void Type131TableNeedsTheVProSignature()
        {
            // The capabilities value is the same in both calls; only the change of signature
            // decides between null and a converted table.
            Assert.Null(Convert<Type131SmBiosTable>(SmBiosData.Type131(0x00000008, 0x12345678)));
            Assert.Equal(0x00000008u, Convert<Type131SmBiosTable>(SmBiosData.Type131(0x00000008, SmBiosData.VPRO_SIGNATURE)).CsmePlatformCapabilities[0]);
        }

        [Fact]
        public void ProcessorFamilyComesFromTheSecondFieldWhereTheFirstSaysSo()
        {
            // With 0xFE in the one-byte family, the family comes from the last argument, 0x101,
            // giving ARM_V8. With 0xC6, the byte alone gives INTEL_CORE_I7_PROCESSOR and 0x101 is
            // not used.
            Assert.Equal(Type4SmBiosTable.PROCESSOR_FAMILY.ARM_V8, Convert<Type4SmBiosTable>(SmBiosData.Type4(0x03, 0xFE, 0, 8, 0x101)).ProcessorFamily);
            Assert.Equal(Type4SmBiosTable.PROCESSOR_FAMILY.INTEL_CORE_I7_PROCESSOR, Convert<Type4SmBiosTable>(SmBiosData.Type4(0x03, 0xC6, 0, 8, 0x101)).ProcessorFamily);
        }
    }
}
