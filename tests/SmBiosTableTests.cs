namespace CommonIcpsKillerBa.Tests
{
    using System.IO;
    using WixInstaller.SystemInformation.SubProviders.SmBiosTables;
    using Xunit;

    public class SmBiosTableTests
    {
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
    }
}
