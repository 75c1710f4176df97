using Xunit;

// The tests share process-wide settings (the registry, PATH, environment variables): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommonIcpsKillerBa.Tests
{
    using System;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// What the tests share, set once a process before anything reads it: Mono's HKLM in a folder of the tests' own
    /// (Mono reads MONO_REGISTRY_PATH at the first registry access), the stand-ins of stubs/bin on PATH and schtasks'
    /// tasks in that folder too.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// A new Guid per process keeps concurrent test runs from sharing a registry or task
        /// folder.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "CommonIcpsKillerBa.Tests." + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            Directory.CreateDirectory(Folder);
            // The whole tree goes, registry and scripts included.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Folder, true);

            // This must be set before the first registry access, or Mono keeps its default store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(Folder, "tasks"));
            var stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs-bin");
            // Prepending lets the stubs win over any real tool of the same name.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Reaching HKLM through this class makes the static constructor run first.
        /// </summary>
        public static RegistryKey LocalMachine => Registry.LocalMachine;

        /// <summary>The Windows version that HKLM tells, as OsSystem reads it.</summary>
        public static void SetWindowsVersion(int major, int minor, int build)
        {
            using (var key = LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                key.SetValue("CurrentMajorVersionNumber", major);
                key.SetValue("CurrentMinorVersionNumber", minor);
                // The build number is written as a string, while major and minor are integers.
                key.SetValue("CurrentBuildNumber", build.ToString());
            }
        }

        /// <summary>Writes an executable script into a new folder whose name holds spaces.</summary>
        public static string WriteScript(string name, string body)
        {
            // A folder per call lets scripts with the same name coexist.
            var folder = Directory.CreateDirectory(Path.Combine(Folder, "path with spaces " + Guid.NewGuid().ToString("N"))).FullName;
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // File.WriteAllText sets no execute bit. The path is quoted because it holds spaces.
            System.Diagnostics.Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
            return path;
        }
    }
}
