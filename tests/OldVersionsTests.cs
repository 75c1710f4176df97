/*
 * Tests the removal of older installations. IcpsKillerOldVersionsManager is tested on uninstall
 * entries written under TestEnvironment.LocalMachine and on uninstaller scripts, and
 * TaskSchedulerWrapper on the task files it writes under TestEnvironment.Folder. Dispose deletes
 * the whole SOFTWARE subtree, without failing if it is absent, so each test starts with no
 * uninstall entries.
 */
namespace CommonIcpsKillerBa.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using CommonIcpsKillerBa.Core.BootstrapperApplication;
    using Xunit;

    // Removing older ICPS installations: what ConnectivityBA.InitializeInstallerModel runs on an install.
    public class OldVersionsTests : IDisposable
    {
        private const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The 32-bit view of the uninstall key; the legacy installer is looked for under both.
        /// </summary>
        private const string WOW_UNINSTALL_KEY = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string WIX_PACKAGE_NAME = "Intel(R) Connectivity Performance Suite Installer";

        public void Dispose()
        {
            TestEnvironment.LocalMachine.DeleteSubKeyTree(@"SOFTWARE", false);
        }

        /// <summary>
        /// Creates the entry's key, including missing parent keys, and writes each value as a
        /// string; the key is disposed after the last value.
        /// </summary>
        private static void AddUninstallEntry(string uninstallKey, string subKey, params (string Name, string Value)[] values)
        {
            using (var key = TestEnvironment.LocalMachine.CreateSubKey($@"{uninstallKey}\{subKey}"))
            {
                foreach (var (name, value) in values)
                {
                    key.SetValue(name, value);
                }
            }
        }

        [Fact]
        public void FindInstalledPackageTakesEntriesOfTheNameWithVersionAndUninstallString()
        {
            // {A} has no QuietUninstallString, so the expected quiet command below is its
            // uninstall string with /q appended.
            AddUninstallEntry(UNINSTALL_KEY, "{A}", ("DisplayName", WIX_PACKAGE_NAME), ("DisplayVersion", "2.1.0.4"), ("UninstallString", @"""C:\ProgramData\Package Cache\{A}\setup.exe"" /uninstall"));
            // The uppercase name still matches, so the name comparison ignores case; {B}'s own
            // quiet string is kept as it stands.
            AddUninstallEntry(UNINSTALL_KEY, "{B}", ("DisplayName", WIX_PACKAGE_NAME.ToUpperInvariant()), ("DisplayVersion", "2.2.0.1"), ("UninstallString", "b.exe /uninstall"), ("QuietUninstallString", "b.exe /uninstall /quiet"));
            // Entries without a DisplayVersion or an UninstallString are dropped, so only {A} and
            // {B} of the five entries are returned.
            AddUninstallEntry(UNINSTALL_KEY, "{NoVersion}", ("DisplayName", WIX_PACKAGE_NAME), ("UninstallString", "c.exe"));
            AddUninstallEntry(UNINSTALL_KEY, "{NoUninstallString}", ("DisplayName", WIX_PACKAGE_NAME), ("DisplayVersion", "1.0"));
            AddUninstallEntry(UNINSTALL_KEY, "{Other}", ("DisplayName", "Intel Connectivity Drivers UWD"), ("DisplayVersion", "1.0"), ("UninstallString", "d.exe"));

            Assert.Equal(0, IcpsKillerOldVersionsManager.FindInstalledPackage(WIX_PACKAGE_NAME, out var packages));

            // Sorted by version, because the test does not depend on the order in which keys are
            // read.
            Assert.Equal(
                new[]
                {
                    new PackageInfo(WIX_PACKAGE_NAME, "2.1.0.4", @"""C:\ProgramData\Package Cache\{A}\setup.exe"" /uninstall", @"""C:\ProgramData\Package Cache\{A}\setup.exe"" /uninstall /q"),
                    new PackageInfo(WIX_PACKAGE_NAME.ToUpperInvariant(), "2.2.0.1", "b.exe /uninstall", "b.exe /uninstall /quiet"),
                },
                packages.OrderBy(package => package.PackageVersion));

            // A name that is only a prefix of the installed display name finds nothing: the result
            // is 0 with null and not an empty list.
            Assert.Equal(0, IcpsKillerOldVersionsManager.FindInstalledPackage("Intel(R) Connectivity Performance Suite", out var none));
            Assert.Null(none);
        }

        [Fact]
        public void FindInstalledPackageFailsWithoutTheUninstallKey()
        {
            // With no uninstall key at all, the search fails with -1 and still gives null.
            Assert.Equal(-1, IcpsKillerOldVersionsManager.FindInstalledPackage(WIX_PACKAGE_NAME, out var packages));
            Assert.Null(packages);
        }

        /// <summary>
        /// The quiet command depends on the uninstall string: a bare Setup.exe path, quoted or not,
        /// gets /x /s /v"/qn"; one that already has /X /qn gets /s; an MsiExec /X command gets
        /// /quiet /norestart.
        /// </summary>
        [Theory]
        [InlineData(UNINSTALL_KEY, @"C:\Program Files\IntelConnectivityTorritix\Setup.exe", @"C:\Program Files\IntelConnectivityTorritix\Setup.exe /x /s /v""/qn""")]
        [InlineData(UNINSTALL_KEY, @"""C:\Program Files\IntelConnectivityTorritix\Setup.exe""", @"""C:\Program Files\IntelConnectivityTorritix\Setup.exe"" /x /s /v""/qn""")]
        [InlineData(WOW_UNINSTALL_KEY, @"""C:\Program Files (x86)\IntelConnectivityTorritix\Setup.exe"" /X /qn", @"""C:\Program Files (x86)\IntelConnectivityTorritix\Setup.exe"" /X /qn /s")]
        [InlineData(WOW_UNINSTALL_KEY, "MsiExec.exe /X{5B4C6F3E-1D2A-4B8C-9E7F-0A1B2C3D4E5F}", "MsiExec.exe /X{5B4C6F3E-1D2A-4B8C-9E7F-0A1B2C3D4E5F} /quiet /norestart")]
        public void LegacyTorritixInstallerIsFoundWithAQuietCommand(string uninstallKey, string uninstallString, string expectedQuietUninstallString)
        {
            AddUninstallEntry(uninstallKey, "{Torritix}", ("DisplayName", "Intel® Connectivity Performance Suite Drivers (x64)"), ("DisplayVersion", "1.4.2"), ("UninstallString", uninstallString));
            // A second entry whose name differs, placed under the same key, must not be picked.
            AddUninstallEntry(uninstallKey, "{Other}", ("DisplayName", "Intel(R) Connectivity Network Driver"), ("UninstallString", "other.exe"));

            Assert.Equal(0, IcpsKillerOldVersionsManager.DetectLegacyUwdTorritixInstaller(out var package));

            Assert.Equal(new PackageInfo("Intel® Connectivity Performance Suite Drivers (x64)", "1.4.2", uninstallString, expectedQuietUninstallString), package);
        }

        [Fact]
        public void UninstallPackageRunsTheQuietOrInteractiveCommandAndHandsBackItsExitCode()
        {
            var argumentsFile = Path.Combine(TestEnvironment.Folder, "arguments");
            // The script writes the arguments it was given to a file and exits with 7, so the test
            // can see which command ran.
            var uninstaller = TestEnvironment.WriteScript("uninstall", $"echo \"$@\" > \"{argumentsFile}\"\nexit 7");
            var package = new PackageInfo(WIX_PACKAGE_NAME, "2.1.0.4", $"\"{uninstaller}\" /uninstall", $"\"{uninstaller}\" /uninstall /q");

            // The exit code is passed back unchanged, and with interactiveMode false the quiet
            // command is the one run.
            Assert.Equal(7, IcpsKillerOldVersionsManager.UninstallPackage(package, interactiveMode: false));
            Assert.Equal("/uninstall /q", File.ReadAllText(argumentsFile).Trim());

            Assert.Equal(7, IcpsKillerOldVersionsManager.UninstallPackage(package, interactiveMode: true));
            Assert.Equal("/uninstall", File.ReadAllText(argumentsFile).Trim());
        }

        /// <summary>
        /// One command has an unterminated quote and the other names a missing program; both give
        /// -1 instead of an exception.
        /// </summary>
        [Theory]
        [InlineData(@"""/opt/icps/uninstall /q")]
        [InlineData("/nonexistent/icps/uninstall /q")]
        public void UninstallPackageFailsWhereTheCommandCannotRun(string uninstallString)
        {
            var package = new PackageInfo(WIX_PACKAGE_NAME, "2.1.0.4", uninstallString, uninstallString);

            Assert.Equal(-1, IcpsKillerOldVersionsManager.UninstallPackage(package, interactiveMode: false));
        }

        [Fact]
        public void ResumeTaskIsScheduledOnLogonThenUnscheduled()
        {
            const string taskName = "ICPS_Installer_Logon_Task";
            // Scheduling writes a file named after the task, under a folder that follows the task
            // path.
            var taskFile = Path.Combine(TestEnvironment.Folder, "tasks", "Intel", taskName);
            Assert.False(TaskSchedulerWrapper.IsTaskScheduled(taskName, @"\Intel\"));

            Assert.Equal(0, TaskSchedulerWrapper.ScheduleTaskOnLogon(taskName, "/opt/icps/ICPS Setup.exe", "-q", @"\Intel\"));

            Assert.True(TaskSchedulerWrapper.IsTaskScheduled(taskName, @"\Intel\"));
            // The program path is quoted because it contains a space, and its arguments follow;
            // the task runs at logon as the current user, at the highest run level, interactively.
            Assert.Equal(
                new[] { "/TR '/opt/icps/ICPS Setup.exe' -q", "/SC ONLOGON", $"/RU {Environment.UserName}", "/RL HIGHEST", "/IT yes" },
                File.ReadAllLines(taskFile));

            Assert.Equal(0, TaskSchedulerWrapper.UnscheduleTask(taskName, @"\Intel\"));
            Assert.False(TaskSchedulerWrapper.IsTaskScheduled(taskName, @"\Intel\"));
            // Unscheduling a task that is no longer scheduled returns nonzero.
            Assert.NotEqual(0, TaskSchedulerWrapper.UnscheduleTask(taskName, @"\Intel\"));
        }
    }
}
