// Stand-in for the maker's CommonUtils.OsRegistry: HKLM keys behind a small interface, over Microsoft.Win32.Registry.
namespace CommonUtils.OsRegistry
{
    using System;
    using Microsoft.Win32;

    public interface IRegistryKeyWrapper : IDisposable
    {
        string[] GetSubKeyNames();

        IRegistryKeyWrapper OpenSubKey(string name);

        object GetValue(string name);
    }

    public interface IRegistryKeyWrapperProvider
    {
        /// <returns>The key, or null where it does not exist.</returns>
        IRegistryKeyWrapper OpenLocalMachineSubKey(string name);
    }

    public class RegistryKeyWrapperProvider : IRegistryKeyWrapperProvider
    {
        public IRegistryKeyWrapper OpenLocalMachineSubKey(string name)
        {
            return RegistryKeyWrapper.Wrap(Registry.LocalMachine.OpenSubKey(name));
        }
    }

    public sealed class RegistryKeyWrapper : IRegistryKeyWrapper
    {
        private readonly RegistryKey _key;

        private RegistryKeyWrapper(RegistryKey key)
        {
            _key = key;
        }

        internal static IRegistryKeyWrapper Wrap(RegistryKey key)
        {
            return key == null ? null : new RegistryKeyWrapper(key);
        }

        public string[] GetSubKeyNames() => _key.GetSubKeyNames();

        public IRegistryKeyWrapper OpenSubKey(string name) => Wrap(_key.OpenSubKey(name));

        public object GetValue(string name) => _key.GetValue(name);

        public void Dispose() => _key.Dispose();
    }
}
