/*
 * Checks the SystemInformationData built once by SystemInformationFixture against the values it
 * planted, and checks the memory total against the host's own /proc/meminfo.
 */
namespace CommonIcpsKillerBa.Tests
{
    using System.IO;
    using System.Linq;
    using Xunit;

    public class SystemInformationTests
    {
        [Fact]
        public void SystemInformationComesFromSmBiosMemoryAndNetworkAdapters()
        {
            var data = SystemInformationFixture.Data;

            Assert.Equal("Torritix Inc.", data.SystemVendor);
            Assert.Equal("Inspiron 14 5430", data.SystemModel);
            Assert.Equal("0C0B", data.SystemSKU);
            Assert.True(data.IsVpro);

            // The video processor and the IO board are skipped.
            var cpu = Assert.Single(data.CPUsInformation);
            // Family 6 and model 0xBA follow from the low half of PROCESSOR_ID, and the core count
            // 10 is the fourth Type4 argument.
            Assert.Equal(("Intel(R) Corporation", "INTEL_CORE_I7_PROCESSOR", 6u, 0xBAu, 10u), (cpu.Vendor, cpu.Generation, cpu.X86CpuidFamily, cpu.X86CpuidModel, cpu.NumberOfCores));
            var motherboard = Assert.Single(data.MotherBoardsInformation);
            Assert.Equal(("Torritix Inc.", "0XJ5PR", "A01"), (motherboard.Manufacturer, motherboard.Product, motherboard.Version));

            var memTotal = File.ReadLines("/proc/meminfo").First(line => line.StartsWith("MemTotal:"));
            // A line such as "MemTotal:       16318612 kB" splits on single spaces into many empty
            // pieces. Reversed, the first piece is "kB" and the next is the number, 16318612.
            Assert.Equal(ulong.Parse(memTotal.Split(' ').Reverse().Skip(1).First()), data.PhysicalMemoryInKBytes);

            var wifi = Assert.Single(data.WifiAdaptersInformation);
            Assert.Equal(("Realtek Semiconductor Corp.", "Realtek RTL8852BE WiFi 6 802.11ax PCIe Adapter"), (wifi.Vendor, wifi.Model));
        }
    }
}
