/*
 * Tests DetectStageIcpsKiller on stages joined as the BA joins them, with pnputil replaced in one
 * of two ways: a device list that ListDevices points PNPUTIL_DEVICES at, or a script that
 * PrintPnPUtilListing puts first on PATH. The Windows build comes from
 * TestEnvironment.SetWindowsVersion. Private eligibility checks are reached by reflection, because
 * the public path through them shows WPF message boxes. Environment variables belong to the whole
 * process, so the constructor saves PATH and Dispose restores it and clears the other variables
 * that tests set.
 */
namespace CommonIcpsKillerBa.Tests
{
    using System;
    using System.IO;
    using System.Reflection;
    using CommonIcpsKillerBa.Core.InstallStages;
    using CommonIcpsKillerBa.Core.InstallStages.IcpsPnpUtilExecutor;
    using CommonUtils.OsExecute;
    using CommonUtils.OsSystem.PnP;
    using IDK.Core.ReturnCodes;
    using WixToolset.BootstrapperApplicationApi;
    using Xunit;

    public class DetectStageTests : IDisposable
    {
        /// <summary>
        /// The one package whose detection runs pnputil; the test shows that any other package id
        /// leaves the listing unread.
        /// </summary>
        private const string INSTALL_DRIVER_PACKAGE = "ICPS_InstallDriverInstallerExe";
        /// <summary>
        /// One device per line with tab-separated fields, as ListDevices writes them; this is the
        /// device that counts as installed.
        /// </summary>
        private const string INSTALL_DRIVER = "ROOT\\ICPS\\0000\tICPS\tICPS Install Driver";
        private const string OTHER_COMPONENT = "SWD\\DRIVERENUM\\{7E1F3A2B}#OTHER&1\tSoftwareComponent\tOther Component";

        /// <summary>
        /// Saved before any test prepends a folder, so that Dispose puts back the PATH the process
        /// started with.
        /// </summary>
        private readonly string _path;

        public DetectStageTests()
        {
            // Every test starts on build 22631, and a theory may override it; xUnit builds a new
            // instance for each test, so this runs before each one.
            TestEnvironment.SetWindowsVersion(10, 0, 22631);
            _path = Environment.GetEnvironmentVariable("PATH");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            // Cleared after each test so that a device list or CSME setting does not carry into
            // the next test in the same process.
            Environment.SetEnvironmentVariable("PNPUTIL_DEVICES", null);
            Environment.SetEnvironmentVariable("ICPS_ENABLED", null);
        }

        /// <summary>
        /// Each call rewrites the same file, so a later call replaces the earlier device list
        /// instead of adding to it.
        /// </summary>
        private static void ListDevices(params string[] devices)
        {
            var file = Path.Combine(TestEnvironment.Folder, "devices");
            File.WriteAllLines(file, devices);
            Environment.SetEnvironmentVariable("PNPUTIL_DEVICES", file);
        }

        // A pnputil of the test's own, first on PATH, that prints the listing.
        private void PrintPnPUtilListing(string listing)
        {
            // The quoted heredoc delimiter makes the shell print the listing verbatim, with
            // backslashes such as those in ROOT\ICPS\0000 and any $ left unexpanded.
            var pnputil = TestEnvironment.WriteScript("pnputil", $"cat <<'LISTING'\n{listing}\nLISTING");
            // Putting the script's folder ahead of the saved PATH makes this pnputil the one found
            // first.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(pnputil) + Path.PathSeparator + _path);
        }

        [Fact]
        public void InstallDriverPackageSetsItsVariableFromThePnPUtilListing()
        {
            // One stage runs three detections, so the test also shows that the variable is written
            // again on each call and not cached.
            var stages = new JoinedStages(LaunchAction.Install);
            var stage = new DetectStageIcpsKiller(stages.Context);

            ListDevices(OTHER_COMPONENT, INSTALL_DRIVER);
            stage.DetectPackageBegin(stages.Engine, new DetectPackageBeginEventArgs(INSTALL_DRIVER_PACKAGE));
            // The install driver is found even though another device comes first in the list.
            Assert.Equal(1, stages.Engine.GetVariableNumeric("ICPS_InstallDriverInstallerExe_Installed"));

            ListDevices(OTHER_COMPONENT);
            stage.DetectPackageBegin(stages.Engine, new DetectPackageBeginEventArgs(INSTALL_DRIVER_PACKAGE));
            Assert.Equal(0, stages.Engine.GetVariableNumeric("ICPS_InstallDriverInstallerExe_Installed"));

            // Another package runs no pnputil, which would fail here, and leaves the variable alone.
            stages.Engine.SetVariableNumeric("ICPS_InstallDriverInstallerExe_Installed", 1);
            // A missing list would make any pnputil run fail and cancel; Cancel staying false and
            // the variable staying 1 show that pnputil was not run for this package.
            Environment.SetEnvironmentVariable("PNPUTIL_DEVICES", Path.Combine(TestEnvironment.Folder, "no such file"));
            var otherPackage = new DetectPackageBeginEventArgs("ICPSExtensionDriver");
            stage.DetectPackageBegin(stages.Engine, otherPackage);
            Assert.False(otherPackage.Cancel);
            Assert.Equal(1, stages.Engine.GetVariableNumeric("ICPS_InstallDriverInstallerExe_Installed"));
        }

        /// <summary>
        /// Build 22621 must get the executor for 23H2 or earlier and 26100 the one for 24H2 or
        /// later, and both must find the install driver in the same device list.
        /// </summary>
        [Theory]
        [InlineData(22621, typeof(IcpsPnPUtilExecutorForWin11_23H2OrEarlier))]
        [InlineData(26100, typeof(IcpsPnPUtilExecutorForWin11_24H2OrLater))]
        public void PnPUtilIsReadAsXmlFromWindows11_24H2On(int build, Type expectedExecutor)
        {
            TestEnvironment.SetWindowsVersion(10, 0, build);
            ListDevices(OTHER_COMPONENT, INSTALL_DRIVER);

            // The factory picks the executor from the OS build set above.
            var executor = IcpsPnPUtilExecutor.GetIcpsPnpUtilExecutor(new PnPDevice(new OsExecute()));

            Assert.IsType(expectedExecutor, executor);
            Assert.True(executor.IsIcpsInstallDriverInstalled());
        }

        [Fact]
        public void NonEnglishListingIsRecognisedByItsBanner()
        {
            // The banner and field labels are not in English; the test name says the listing is
            // recognised by its banner.
            PrintPnPUtilListing("Microsoft-PnP-Hilfsprogramm\n\nInstanz-ID:                 ROOT\\ICPS\\0000\nGeraetebeschreibung:        ICPS Install Driver\n");
            var stages = new JoinedStages(LaunchAction.Install);

            new DetectStageIcpsKiller(stages.Context).DetectPackageBegin(stages.Engine, new DetectPackageBeginEventArgs(INSTALL_DRIVER_PACKAGE));

            // The same result as the numeric engine variable in the first test, read here as a
            // bool through the variable provider.
            Assert.True(stages.Variables.ICPS_InstallDriverInstallerExe_Installed);
        }

        /// <summary>
        /// Null means the device list is missing, so pnputil fails. The listing's banner is
        /// unknown, although it holds the driver's instance ID line, so it cannot be read.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("Some Other Utility\n\nInstance ID:                ROOT\\ICPS\\0000\n")]
        public void PnPUtilFailingOrUnreadableCancelsDetection(string listing)
        {
            if (listing == null)
            {
                Environment.SetEnvironmentVariable("PNPUTIL_DEVICES", Path.Combine(TestEnvironment.Folder, "no such file"));
            }
            else
            {
                PrintPnPUtilListing(listing);
            }

            var stages = new JoinedStages(LaunchAction.Install);
            var detectPackage = new DetectPackageBeginEventArgs(INSTALL_DRIVER_PACKAGE);

            new DetectStageIcpsKiller(stages.Context).DetectPackageBegin(stages.Engine, detectPackage);

            // A failure cancels detection of the package and records InitializationFailed on the
            // model.
            Assert.True(detectPackage.Cancel);
            Assert.Equal(BAReturnCode.InitializationFailed, stages.Model.ReturnCode);
        }

        /// <summary>
        /// With ICPS_ENABLED set to 1, the CSME check succeeds, and DetectComplete then publishes
        /// mode 1 and status 1; once the variable is cleared, the check returns NotEligibleMachine.
        /// </summary>
        [Fact]
        public void CsmeBitMakesTheMachineEligibleForFullIcps()
        {
            var stages = new JoinedStages(LaunchAction.Install);
            var stage = new DetectStageIcpsKiller(stages.Context);

            // CheckIcpsEligibility, which shows WPF message boxes, checks the CSME bit first.
            var checkCsmeBit = typeof(DetectStageIcpsKiller).GetMethod("CheckIcpsCsmeBit", BindingFlags.Instance | BindingFlags.NonPublic);
            Environment.SetEnvironmentVariable("ICPS_ENABLED", "1");
            // Invoke returns the result boxed, and Assert.Equal compares it as an object with the
            // boxed enum value.
            Assert.Equal(BAReturnCode.Success, checkCsmeBit.Invoke(stage, null));
            // Status 0 is a successful detection; the published variables come from the check's
            // result kept on the stage.
            stage.DetectComplete(stages.Engine, new DetectCompleteEventArgs(0));

            Assert.Equal(1, stages.Engine.GetVariableNumeric("IcpsInstallationMode"));
            Assert.Equal(1, stages.Engine.GetVariableNumeric("IcpsEligibilityStatus"));

            Environment.SetEnvironmentVariable("ICPS_ENABLED", null);
            Assert.Equal(BAReturnCode.NotEligibleMachine, checkCsmeBit.Invoke(stage, null));
        }

        /// <summary>
        /// The fixture describes the test machine, and its data must be present before the check
        /// runs; this model is eligible for ICM mode only, so DetectComplete publishes mode 2 and
        /// status 4.
        /// </summary>
        [Fact]
        public void DetectCompletePublishesTheTorritixEligibility()
        {
            // A Torritix consumer model, an Intel CPU and a Realtek Wi-Fi adapter: ICM mode only.
            Assert.NotNull(SystemInformationFixture.Data);
            var stages = new JoinedStages(LaunchAction.Install);
            var stage = new DetectStageIcpsKiller(stages.Context);

            // CheckIcpsEligibility, which shows WPF message boxes, reaches this check once the CSME bit is not set.
            var checkTorritixEligibility = typeof(DetectStageIcpsKiller).GetMethod("CheckIcpsTorritixEligibility", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Equal(BAReturnCode.Success, checkTorritixEligibility.Invoke(stage, null));
            stage.DetectComplete(stages.Engine, new DetectCompleteEventArgs(0));

            Assert.Equal(2, stages.Engine.GetVariableNumeric("IcpsInstallationMode"));
            Assert.Equal(4, stages.Engine.GetVariableNumeric("IcpsEligibilityStatus"));
        }

        /// <summary>
        /// On uninstall or cache, DetectBegin neither cancels nor changes the model's Success
        /// return code, which shows the checks were skipped.
        /// </summary>
        [Theory]
        [InlineData(LaunchAction.Uninstall)]
        [InlineData(LaunchAction.Cache)]
        public void UninstallAndCacheSkipTheOsAndEligibilityChecks(LaunchAction action)
        {
            // The checks show WPF message boxes, which do not load here: reaching them would throw.
            var stages = new JoinedStages(action);
            var detectBegin = new DetectBeginEventArgs();

            new DetectStageIcpsKiller(stages.Context).DetectBegin(stages.Engine, detectBegin);

            Assert.False(detectBegin.Cancel);
            Assert.Equal(BAReturnCode.Success, stages.Model.ReturnCode);
        }
    }
}
