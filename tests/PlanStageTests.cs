/*
 * Tests PlanStageIcpsKiller on JoinedStages. For an install, the eligibility status is set on the
 * variable provider before PlanBegin; for an uninstall, the bundle's setup.xml is edited first.
 * Plan then runs PlanPackageBegin for one package and returns the state the stage leaves.
 * PlanBegin runs before any Plan call, in each test.
 */
namespace CommonIcpsKillerBa.Tests
{
    using System;
    using System.IO;
    using CommonIcpsKillerBa.Core.InstallStages;
    using WixToolset.BootstrapperApplicationApi;
    using Xunit;
    using EligibilityStatus = CommonIcpsKillerBa.Core.InstallStages.DetectStageIcpsKiller.IcpsEligibilityStatus;

    public class PlanStageTests
    {
        private const string INSTALL_DRIVER_PACKAGE = "ICPS_InstallDriverInstallerExe";
        private const string EXTENSION_DRIVER_PACKAGE = "ICPSExtensionDriver";

        /// <summary>
        /// The event args start with State equal to the recommended state, so the value returned is
        /// the recommended one unless the stage changes it.
        /// </summary>
        private static RequestState Plan(PlanStageIcpsKiller stage, JoinedStages stages, string packageId, RequestState recommendedState, bool cached)
        {
            var planPackage = new PlanPackageBeginEventArgs(packageId, recommendedState, cached);
            stage.PlanPackageBegin(stages.Engine, planPackage);
            return planPackage.State;
        }

        /// <summary>
        /// In ICM mode the extension driver is left out, and with the CSM bit set the install
        /// driver is left out; each row swaps which package is absent.
        /// </summary>
        [Theory]
        [InlineData((int)EligibilityStatus.EligibleTorritixConsumerSystemIcmMode, EXTENSION_DRIVER_PACKAGE, INSTALL_DRIVER_PACKAGE)]
        [InlineData((int)EligibilityStatus.EligibleIcpsCsmBitSet, INSTALL_DRIVER_PACKAGE, EXTENSION_DRIVER_PACKAGE)]
        public void InstallLeavesOutThePackageThatTheEligibilityDoesNotNeed(int status, string absentPackage, string presentPackage)
        {
            var stages = new JoinedStages(LaunchAction.Install);
            stages.Variables.CurrentIcpsEligibilityStatus = (EligibilityStatus)status;
            var stage = new PlanStageIcpsKiller(stages.Context);
            var planBegin = new PlanBeginEventArgs(2);

            stage.PlanBegin(stages.Engine, planBegin);

            Assert.False(planBegin.Cancel);
            Assert.Equal(RequestState.Absent, Plan(stage, stages, absentPackage, RequestState.Present, cached: false));
            // A cached package that the eligibility needs is raised from a recommended Absent to
            // Present.
            Assert.Equal(RequestState.Present, Plan(stage, stages, presentPackage, RequestState.Absent, cached: true));
            // A recommended None stays None, even for the package that is needed.
            Assert.Equal(RequestState.None, Plan(stage, stages, presentPackage, RequestState.None, cached: false));
        }

        [Fact]
        public void InstallOnAnIneligibleMachineIsCancelled()
        {
            var stages = new JoinedStages(LaunchAction.Install);
            // Ineligible makes PlanBegin cancel, so planning stops before any package.
            stages.Variables.CurrentIcpsEligibilityStatus = EligibilityStatus.Ineligible;
            var planBegin = new PlanBeginEventArgs(2);

            new PlanStageIcpsKiller(stages.Context).PlanBegin(stages.Engine, planBegin);

            Assert.True(planBegin.Cancel);
        }

        [Theory]
        [InlineData("yes", RequestState.Absent)]
        [InlineData("no", RequestState.None)]
        public void UninstallRemovesCachedPackagesButAnInfPackageWhoseUninstallIsDisabled(string uninstallEnabled, RequestState expectedInfState)
        {
            // A new folder for each run, named with a GUID, so the edited setup.xml cannot collide
            // with another test's copy; en-US.wxl is copied too because the model loads the texts
            // from the bundle folder.
            var bundleFolder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Folder, "bundle-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (var file in new[] { "setup.xml", "en-US.wxl" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bundleFolder, file));
            }

            var setup = Path.Combine(bundleFolder, "setup.xml");
            // Replace rewrites every UninstallEnabled="yes" attribute in the file, not just the
            // extension driver's.
            File.WriteAllText(setup, File.ReadAllText(setup).Replace("UninstallEnabled=\"yes\"", $"UninstallEnabled=\"{uninstallEnabled}\""));
            var stages = new JoinedStages(LaunchAction.Uninstall, bundleFolder);
            var stage = new PlanStageIcpsKiller(stages.Context);
            stage.PlanBegin(stages.Engine, new PlanBeginEventArgs(2));

            // With "yes" the cached INF package is removed; with "no" it is left at None although
            // Burn recommended Absent.
            Assert.Equal(expectedInfState, Plan(stage, stages, EXTENSION_DRIVER_PACKAGE, RequestState.Absent, cached: true));
            Assert.Equal(RequestState.Absent, Plan(stage, stages, INSTALL_DRIVER_PACKAGE, RequestState.Absent, cached: true));
            // On uninstall the same package is removed only where it is cached: not cached, it is
            // planned None.
            Assert.Equal(RequestState.None, Plan(stage, stages, INSTALL_DRIVER_PACKAGE, RequestState.Absent, cached: false));
        }
    }
}
