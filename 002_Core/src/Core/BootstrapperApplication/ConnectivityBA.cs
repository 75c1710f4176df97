/*
 * Runs a cleanup of earlier product installations before a new install goes ahead. On an Install
 * launch, it searches for WiX-based, InstallShield-based and legacy Torritix installations and
 * queues the ones to remove. It asks the user for consent when the UI is fully shown, uninstalls
 * the queued packages in order, and then continues, aborts by throwing, or waits for a reboot.
 * While each package is uninstalled, a logon task is scheduled to rerun this bundle so
 * installation can resume after a reboot. The task is removed when no reboot was started, and
 * again at the start of the next Install launch. The class also plugs in its own burn variable
 * provider and detect and plan stages.
 */
namespace CommonIcpsKillerBa.Core.BootstrapperApplication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using CommonIcpsKillerBa.Core.UI;
    using CommonUtils.OsDebugLog;
    using IDK.Core.BootstrapperApplication;
    using IDK.Core.BurnVariables;
    using IDK.Core.BurnVariables.Context;
    using IDK.Core.Context;
    using IDK.Core.LocalizationProviders;
    using IDK.Core.Shared.Core.Models;
    using WixToolset.BootstrapperApplicationApi;

    /// <summary>
    /// Bootstrapper application that extends CoreBA with the pre-install removal of older
    /// installations and its own variable provider and install stages.
    /// </summary>
    public class ConnectivityBA : CoreBA
    {
        #region Constants will be used for uninstalling ICPS (InstallShield \ WIX) when ICPS Installer starts

        /// <summary>
        /// Display name searched for InstallShield-era packages; every match is queued for removal
        /// with no version comparison.
        /// </summary>
        private const string ICPS_INSTALLSHIELD_PACKAGE_NAME = "Intel Connectivity Drivers UWD";
        /// <summary>
        /// Display name searched for WiX-era packages; each match is compared with the bundle
        /// version before being queued.
        /// </summary>
        private const string ICPS_WIX_PACKAGE_NAME = "Intel(R) Connectivity Performance Suite Installer";
        private const string ICPS_LEGACY_UWD_TORRITIX_PACKAGE_NAME = "IntelConnectivityTorritix";
        /// <summary>
        /// The task name and folder must stay paired in every schedule, unschedule and lookup call,
        /// or a leftover task would not be found.
        /// </summary>
        private const string ICPS_INSTALLER_LOGON_TASK_NAME = "ICPS_Installer_Logon_Task";
        private const string ICPS_INSTALLER_TASK_FOLDER = "\\Intel\\";

        #endregion

        #region Public Methods

        public ConnectivityBA()
            : base()
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Values match the Windows Installer codes for success, success with reboot required, and
        /// success with a reboot already started.
        /// </summary>
        private enum UninstallReturnCode
        {
            // Used for Old UWD Torritix Uninstall and New WIX uninstall:
            SUCCESS = 0,
            SUCCESS_REBOOT_REQUIRED = 3010,
            SUCCESS_REBOOT_INITIATED = 1641,
        };

        /// <summary>
        /// Uninstalls the packages one by one and stops at the first failure or started reboot. It
        /// returns 0 when every package gives 0 or 3010, so 3010 is folded into 0. For example,
        /// results [3010, 0] give 0. Results [0, 1603] give 1603, and any packages after the
        /// failing one are not attempted. A result of 1641 is returned at once.
        /// </summary>
        private int UninstallPackages(IEnumerable<PackageInfo> packages, bool interactive)
        {
            // Schedule a task to run ICPS installer after the uninstallation process is complete:
            var resumeProcessPath = _burnVariableProvider.WixBundleSourceProcessPath;
            // In interactive mode this stays null, so the resumed process gets no extra argument.
            string quietParam = null;
            if (interactive == false)
            {
                // Run the application without arguments pre-reboot if the installer is in quiet mode, will resume installation in quiet mode if the installer was run in quiet mode post-reboot:
                quietParam = "-q";
            }

            foreach (PackageInfo package in packages)
            {
                Logger.Instance.Log(LogLevel.Info, $"Attempting to uninstall package {package}");

                // Scheduled before each uninstall, so that if the uninstaller reboots the machine,
                // this bundle runs again at the next logon.
                TaskSchedulerWrapper.ScheduleTaskOnLogon(ICPS_INSTALLER_LOGON_TASK_NAME, resumeProcessPath, quietParam, ICPS_INSTALLER_TASK_FOLDER);

                int uninstallResult = IcpsKillerOldVersionsManager.UninstallPackage(package, interactive);
                Logger.Instance.Log(LogLevel.Info, $"UninstallPackage({package.PackageName}, {package.PackageVersion}) returned {uninstallResult}.");

                // Returns at once and leaves the logon task in place, so the bundle reruns after
                // the reboot. The remaining packages are found again by the search on that run.
                if (uninstallResult == (int)UninstallReturnCode.SUCCESS_REBOOT_INITIATED)
                {
                    // Wait for the system to shut down, if the reboot task was indeed scheduled
                    return (int)UninstallReturnCode.SUCCESS_REBOOT_INITIATED;
                }
                else
                {
                    // No reboot was started, so the resume task is removed before the result is
                    // checked. Its return value is ignored here.
                    TaskSchedulerWrapper.UnscheduleTask(ICPS_INSTALLER_LOGON_TASK_NAME, ICPS_INSTALLER_TASK_FOLDER);
                    switch (uninstallResult)
                    {
                        case (int)UninstallReturnCode.SUCCESS:
                        case (int)UninstallReturnCode.SUCCESS_REBOOT_REQUIRED:
                            break;

                        default:
                            return uninstallResult;
                    }
                }
            }

            return (int)UninstallReturnCode.SUCCESS;
        }

        #endregion

        #region Implementation of CoreBA
        /// <summary>
        /// The removal logic runs only for LaunchAction.Install; other actions get only the base
        /// initialization.
        /// </summary>
        protected override void InitializeInstallerModel(InstallDataContext installDataContext)
        {
            base.InitializeInstallerModel(installDataContext);

            var bundleUiLevel = _burnVariableProvider.WixBundleUILevel;
            var bundleVersion = _burnVariableProvider.WixBundleVersion;
            // Only Display.Full counts as visible. Passive and silent levels show no dialogs and
            // make UninstallPackages pass the quiet flag.
            var isUiVisible = bundleUiLevel == Display.Full;

            if (this.Command.Action == LaunchAction.Install)
            {
                // A task left behind by an earlier run that rebooted is removed, so it does not
                // start the bundle again at a later logon.
                if (TaskSchedulerWrapper.IsTaskScheduled(ICPS_INSTALLER_LOGON_TASK_NAME, ICPS_INSTALLER_TASK_FOLDER))
                {
                    Logger.Instance.Log(LogLevel.Info, "Found scheduled ICPS installer task, unscheduling it");
                    int taskUnscheduleResult = TaskSchedulerWrapper.UnscheduleTask(ICPS_INSTALLER_LOGON_TASK_NAME, ICPS_INSTALLER_TASK_FOLDER);

                    if (taskUnscheduleResult == 0)
                    {
                        Logger.Instance.Log(LogLevel.Warning, "ICPS installer task unscheduling succeeded");
                    }
                    else
                    {
                        Logger.Instance.Log(LogLevel.Error, $"ICPS installer task unscheduling failed with error code {taskUnscheduleResult}");
                    }
                }

                var packagesToRemove = new List<PackageInfo>();
                int findPackageResult = IcpsKillerOldVersionsManager.FindInstalledPackage(ICPS_WIX_PACKAGE_NAME, out PackageInfo[] previousWixInstallations);
                // Only -1 is treated as a failure for this search; other non-zero values go on to
                // the null check below.
                if (findPackageResult == -1)
                {
                    Logger.Instance.Log(LogLevel.Error, $"Failed searching for previous wix based installations (FindInstalledPackage() returned {findPackageResult})");
                    if (isUiVisible)
                    {
                        CustomMessageBox.Show(
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Failed_Searching_Previous_Installations"),
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Installation_Error_Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }

                    throw new Exception("Failed searching for previous WIX based installations");
                }

                // A null array means nothing was found; it is logged and the other searches still
                // run.
                if (previousWixInstallations != null)
                {
                    Logger.Instance.Log(LogLevel.Warning, $"Found {previousWixInstallations.Length} installed wix based packages");
                    foreach (var packageInfo in previousWixInstallations)
                    {
                        Logger.Instance.Log(LogLevel.Warning, $"Found installed wix package {packageInfo}");
                        // A negative result means the bundle version is lower than the installed
                        // one, for example bundle 2.0 against installed 3.0.
                        int versionComparison = this.engine.CompareVersions(bundleVersion.ToString(), packageInfo.PackageVersion);
                        if (versionComparison < 0)
                        {
                            Logger.Instance.Log(LogLevel.Info, $"Package downgrade attempt: {bundleVersion} -> {packageInfo.PackageVersion}, continuing");
                            // This returns from the whole method. The InstallShield and Torritix
                            // searches are skipped, and any packages already queued are dropped
                            // without being uninstalled.
                            return;
                        }
                        else if (versionComparison == 0)
                        {
                            Logger.Instance.Log(LogLevel.Warning, $"Found installed wix package {packageInfo} with the same version as the current installer version");
                            if (isUiVisible)
                            {
                                CustomMessageBox.Show(
                                    string.Format(_installerModel.LocalizationProvider.GetString("IDS_Msg_ICPS_Already_Installed"), packageInfo.PackageVersion),
                                    _installerModel.LocalizationProvider.GetString("IDS_Msg_ICPS_Already_Installed_Title"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }

                            throw new Exception("Version already installed");
                        }
                        else
                        {
                            // The installed version is lower than the bundle, so it is queued for
                            // removal.
                            packagesToRemove.Add(packageInfo);
                        }
                    }
                }
                else
                {
                    Logger.Instance.Log(LogLevel.Warning, $"No ICPS wix based installed packages have been found");
                }

                findPackageResult = IcpsKillerOldVersionsManager.FindInstalledPackage(ICPS_INSTALLSHIELD_PACKAGE_NAME, out PackageInfo[] previousInstallShieldInstallations);
                // Unlike the WiX search, any non-zero result aborts here.
                if (findPackageResult != 0)
                {
                    Logger.Instance.Log(LogLevel.Error, $"Failed searching for previous Installshield based installations (FindInstalledPackage() returned {findPackageResult})");

                    if (isUiVisible)
                    {
                        CustomMessageBox.Show(
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Failed_Searching_Previous_Installations"),
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Installation_Error_Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }

                    throw new Exception("Failed searching for previous Installshield based installations");
                }

                if (previousInstallShieldInstallations != null)
                {
                    foreach (var packageInfo in previousInstallShieldInstallations)
                    {
                        packagesToRemove.Add(packageInfo);
                    }
                }
                else
                {
                    Logger.Instance.Log(LogLevel.Warning, $"No ICPS InstallShield based installed packages have been found");
                }

                // This detection returns a single package or null rather than an array.
                findPackageResult = IcpsKillerOldVersionsManager.DetectLegacyUwdTorritixInstaller(out PackageInfo oldLegacyTorritixPackage);
                if (findPackageResult != 0)
                {
                    Logger.Instance.Log(LogLevel.Error, $"Failed searching for legacy UWD Torritix installer (DetectLegacyUwdTorritixInstaller() returned {findPackageResult})");

                    if (isUiVisible)
                    {
                        CustomMessageBox.Show(
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Failed_Searching_Previous_Installations"),
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Installation_Error_Title"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }

                    throw new Exception("Failed searching for legacy UWD Torritix installer");
                }

                if (oldLegacyTorritixPackage != null)
                {
                    Logger.Instance.Log(LogLevel.Info, $"Found legacy UWD Torritix installer: {oldLegacyTorritixPackage}");
                    packagesToRemove.Add(oldLegacyTorritixPackage);
                }
                else
                {
                    Logger.Instance.Log(LogLevel.Warning, "No legacy UWD Torritix installer found");
                }

                // When nothing is queued, the method ends with no prompt and installation
                // proceeds.
                if (packagesToRemove.Count > 0)
                {
                    Logger.Instance.Log(LogLevel.Info, $"Attempting to uninstall {packagesToRemove.Count} old packages: {string.Join<PackageInfo>(Environment.NewLine, packagesToRemove)}");
                    // Consent is asked only when the UI is fully visible; in other modes the
                    // removal goes ahead without asking.
                    if (isUiVisible)
                    {
                        MessageBoxResult result = CustomMessageBox.Show(
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Found_Old_Packages") +
                            Environment.NewLine +
                            Environment.NewLine +
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Press_Ok_To_Uninstall") +
                            Environment.NewLine +
                            Environment.NewLine +
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Installation_Will_Start_After_Uninstall") +
                            Environment.NewLine +
                            Environment.NewLine +
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Installation_Will_Resume_After_Reboot"),
                            _installerModel.LocalizationProvider.GetString("IDS_Msg_Found_Old_Packages_Title"),
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Question);

                        // Cancel, or any result other than OK, aborts installation by throwing
                        // after an information message.
                        if (result != MessageBoxResult.OK)
                        {
                            CustomMessageBox.Show(
                                _installerModel.LocalizationProvider.GetString("IDS_Msg_Aborted_Installation"),
                                _installerModel.LocalizationProvider.GetString("IDS_Msg_Aborted_Installation_Title"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);

                            throw new Exception("Installation has been aborted");
                        }
                    }

                    // The UI visibility flag doubles as the interactive flag, which decides the
                    // quiet argument passed to the resume task.
                    int uninstallResult = UninstallPackages(packagesToRemove, isUiVisible);
                    switch (uninstallResult)
                    {
                        case (int)UninstallReturnCode.SUCCESS:
                        // UninstallPackages folds per-package 3010 results into 0, so in practice
                        // this branch is reached with 0.
                        case (int)UninstallReturnCode.SUCCESS_REBOOT_REQUIRED:
                            if (isUiVisible)
                            {
                                MessageBoxResult result = CustomMessageBox.Show(
                                    _installerModel.LocalizationProvider.GetString("IDS_Msg_Old_ICPS_Versions_Uninstalled") +
                                    Environment.NewLine +
                                    Environment.NewLine +
                                    _installerModel.LocalizationProvider.GetString("IDS_Msg_Confirm_Installation_Continuation"),
                                    _installerModel.LocalizationProvider.GetString("IDS_Msg_Confirm_Installation_Continuation_Title"),
                                    MessageBoxButton.OKCancel,
                                    MessageBoxImage.Question);

                                // If the user declines to continue, the application is asked to
                                // shut down and the method returns normally instead of throwing.
                                if (result != MessageBoxResult.OK)
                                {
                                    Logger.Instance.Log(LogLevel.Debug, "Installation continuation not confirmed by the user");
                                    Application.Current.Shutdown();
                                    break;
                                }
                            }

                            Logger.Instance.Log(LogLevel.Verbose, $"UninstallPackages() successful (exit code: {uninstallResult}), continuing installation");
                            break;
                        // Every code except 0 and 3010 ends here, including 1641, which also
                        // throws.
                        default:
                            Logger.Instance.Log(LogLevel.Verbose, $"UninstallPackages() failed with code: {uninstallResult}, aborting installation");
                            // No failure dialog is shown for 1641, since the system is already
                            // restarting.
                            if (isUiVisible &&
                                (uninstallResult != (int)UninstallReturnCode.SUCCESS_REBOOT_INITIATED))
                            {
                                CustomMessageBox.Show(
                                    _installerModel.LocalizationProvider.GetString("IDS_Msg_Unsuccessful_Uninstallation") +
                                    Environment.NewLine +
                                    Environment.NewLine +
                                    _installerModel.LocalizationProvider.GetString("IDS_Msg_Installation_Will_Abort"),
                                    _installerModel.LocalizationProvider.GetString("IDS_Msg_Failed_Uninstallation_Title"),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            }

                            throw new Exception($"UninstallPackages() failed with code: {uninstallResult}");
                    }
                }
            }
        }

        /// <summary>
        /// Supplies the Icps variable provider built from the engine, the file system and the
        /// launch command.
        /// </summary>
        protected override void InitializeBAInterfaces(CoreBAContext coreBAContext)
        {
            Logger.Instance.Log(LogLevel.Debug, $"Enter: {nameof(ConnectivityBA)}.{nameof(InitializeBAInterfaces)}");

            var burnVariableProviderIcpsContext = new BurnVariableProviderContext()
            {
                Engine = this.engine,
                FileSystem = coreBAContext.FileSystem,
                BootstrapperCommand = this.Command
            };

            // Initialize BurnVariableProvider
            coreBAContext.BurnVariableProvider = new CommonIcpsKillerBa.Core.BurnVariables.BurnVariableProviderIcps(burnVariableProviderIcpsContext);

            // The provider is assigned before this call, so the context handed to the base already
            // carries it.
            base.InitializeBAInterfaces(coreBAContext);
            Logger.Instance.Log(LogLevel.Debug, $"Leave: {nameof(ConnectivityBA)}.{nameof(InitializeBAInterfaces)}");
        }

        protected override void InitializeInstallStages(InstallStageContext installStageContext)
        {
            Logger.Instance.Log(LogLevel.Debug, $"Enter: {nameof(ConnectivityBA)}.{nameof(InitializeInstallStages)}");

            // The base runs first; the stage fields are set after it so they take the place of
            // anything the base assigned to them.
            base.InitializeInstallStages(installStageContext);

            _detectStage = new CommonIcpsKillerBa.Core.InstallStages.DetectStageIcpsKiller(installStageContext);
            _planStage = new CommonIcpsKillerBa.Core.InstallStages.PlanStageIcpsKiller(installStageContext);

            Logger.Instance.Log(LogLevel.Debug, $"Leave: {nameof(ConnectivityBA)}.{nameof(InitializeInstallStages)}");
        }

        #endregion
    }
}
