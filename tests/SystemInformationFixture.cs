/*
 * Builds the machine that SystemInformationProvider reads. It writes a sequence of SMBIOS tables
 * to a file named by KERNEL32_SMBIOS_TABLES, adds network adapter keys under HKLM, and only then
 * calls the provider. The Lazy runs this setup on the first access to Data and never again, so
 * every test sees the same result.
 */
namespace CommonIcpsKillerBa.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using WixInstaller.SystemInformation;

    /// <summary>
    /// The system that SystemInformationProvider reads, once a process (it caches what it reads): the SMBIOS tables of a
    /// Torritix consumer laptop with an Intel CPU, for the kernel32 stand-in, and its Realtek Wi-Fi adapter in HKLM.
    /// </summary>
    internal static class SystemInformationFixture
    {
        public const ulong PROCESSOR_ID = 0xBFEBFBFF000B06A3; // CPUID EAX 0x000B06A3: family 6, model 0xBA
        private const string NETWORK_ADAPTERS_KEY = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

        private static readonly Lazy<SystemInformationData> _data = new Lazy<SystemInformationData>(Read);

        public static SystemInformationData Data => _data.Value;

        private static SystemInformationData Read()
        {
            // Touching TestEnvironment.Folder runs TestEnvironment's static constructor, so the
            // registry path and PATH are set before any key below is written.
            var tables = Path.Combine(TestEnvironment.Folder, "DMI");
            // The tables are concatenated in order and end with type 127, the SMBIOS end-of-table
            // marker. They include a second processor (type 0x06) and a second board (0x09) that
            // the tests expect to be left out.
            File.WriteAllBytes(tables, new[]
            {
                SmBiosData.Type1("Torritix Inc.", "Inspiron 14 5430", "0C0B"),
                SmBiosData.Type2("Torritix Inc.", "0XJ5PR", 0x0A),
                SmBiosData.Type2("Torritix Inc.", "IO Board", 0x09),
                SmBiosData.Type4(0x03, 0xC6, PROCESSOR_ID, 10, 0xC6),
                SmBiosData.Type4(0x06, 0xFE, 0, 0, 0x1F4),
                SmBiosData.Type131(0x00000009, SmBiosData.VPRO_SIGNATURE),
                SmBiosData.Table(127, new byte[0]),
            }.SelectMany(table => table).ToArray());
            // Set before the provider is called, since it caches what it reads.
            Environment.SetEnvironmentVariable("KERNEL32_SMBIOS_TABLES", tables);

            // IfType 6 is the IANA type for Ethernet and 71 for IEEE 802.11, and the tests expect
            // only the 71 adapter among the Wi-Fi adapters.
            AddNetworkAdapter("0000", 6, "Intel", "Intel(R) Ethernet Connection I219-LM");
            AddNetworkAdapter("0001", 71, "Realtek Semiconductor Corp.", "Realtek RTL8852BE WiFi 6 802.11ax PCIe Adapter");
            // This subkey has none of the adapter values and sits next to the numbered ones, yet
            // the test still expects a single Wi-Fi adapter.
            TestEnvironment.LocalMachine.CreateSubKey($@"{NETWORK_ADAPTERS_KEY}\Properties").Dispose();

            return SystemInformationProvider.GetSystemInformation();
        }

        private static void AddNetworkAdapter(string index, int ifType, string provider, string description)
        {
            // Creates or opens the subkey named by index, and disposing it closes the key once the
            // three values are set.
            using (var key = TestEnvironment.LocalMachine.CreateSubKey($@"{NETWORK_ADAPTERS_KEY}\{index}"))
            {
                key.SetValue("*IfType", ifType);
                key.SetValue("ProviderName", provider);
                key.SetValue("DriverDesc", description);
            }
        }
    }
}
