// Stand-in for the maker's CommonUtils.OsSystem: the version of the running Windows.
namespace CommonUtils.OsSystem
{
    using System;
    using CommonUtils.OsRegistry;

    public interface IOsSystem
    {
        Version GetOSVersion();
    }

    public class OsSystem : IOsSystem
    {
        private const string CURRENT_VERSION_KEY = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        private readonly IRegistryKeyWrapperProvider _registryKeyWrapperProvider = new RegistryKeyWrapperProvider();

        /// <summary>
        /// The Windows version as HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion tells it (e.g. 10.0.22631), which,
        /// unlike Environment.OSVersion, is not capped by the manifest; where that key is missing, Environment.OSVersion.
        /// </summary>
        public Version GetOSVersion()
        {
            using (var key = _registryKeyWrapperProvider.OpenLocalMachineSubKey(CURRENT_VERSION_KEY))
            {
                if (key?.GetValue("CurrentMajorVersionNumber") is int major &&
                    key.GetValue("CurrentMinorVersionNumber") is int minor &&
                    int.TryParse(key.GetValue("CurrentBuildNumber")?.ToString(), out int build))
                {
                    return new Version(major, minor, build);
                }
            }

            return Environment.OSVersion.Version;
        }
    }
}
