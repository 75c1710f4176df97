using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

using IDK.Core.InstallStages;
using IDK.Core.ReturnCodes;
using IDK.Core.Context;
using WixToolset.BootstrapperApplicationApi;

using CommonUtils.OsDebugLog;
using WixInstaller.SystemInformation;

using CommonIcpsKillerBa.Core.InstallStages.IcpsPnpUtilExecutor;
using CommonIcpsKillerBa.Core.BurnVariables;


namespace CommonIcpsKillerBa.Core.InstallStages
{
    /// <summary>
    /// Detect stage that rejects non-x64 machines, unsupported Windows builds and ICPS-ineligible
    /// machines, then publishes the eligibility result as burn variables in DetectComplete.
    /// </summary>
    internal class DetectStageIcpsKiller : DetectStage
    {
        protected IcpsPnpUtilExecutor.IcpsPnPUtilExecutor _pnpUtilExecutor;

        /// <summary>
        /// Starts as Ineligible and is only changed by the eligibility checks. When those checks
        /// are skipped (uninstall, cache or failed launch conditions), DetectComplete publishes
        /// installation mode None.
        /// </summary>
        private IcpsEligibilityStatus _eligibilityStatus;

        /// <summary>
        /// The bool return uses default marshaling, a 4-byte Win32 BOOL where any nonzero value
        /// reads as true.
        /// </summary>
        [DllImport("icps_metee_dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool IsICPSEnabled();
        [DllImport("icps_metee_dll.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool IsICPSLiteEnabled();

        public DetectStageIcpsKiller(InstallStageContext installStageContext) : base(installStageContext)
        {
            //default for eligibility status
            _eligibilityStatus = IcpsEligibilityStatus.Ineligible;
            _pnpUtilExecutor = IcpsPnPUtilExecutor.GetIcpsPnpUtilExecutor(_pnpDevice);

        }
        /// <summary>
        /// DetectComplete maps these values to installation modes. A new value lands in its default
        /// branch and gets mode None unless a case is added there.
        /// </summary>
        public enum IcpsEligibilityStatus
        {
            Ineligible,
            EligibleIcpsCsmBitSet,
            EligibleTorritixCommercialSystem,
            EligibleTorritixConsumerSystemFullMode,
            EligibleTorritixConsumerSystemIcmMode
        }

        // Defines the ManufacturerInfo record, which groups together a manufacturer short name 
        // identifier and an array of different variants of legal names that this manufacturer may appear with in FRU tables.
        private record ManufacturerInfo(string ShortName, string[] NameVariants);

        /// <summary>
        /// Check whether the version is Windows 10 20H1 (10.0.19041) or a later Windows 10 build
        /// </summary>
        private static bool IsWindows10_20H1_OrLater(Version version)
        {
            // Windows 10 20H1 is version 10.0.19041
            return version.Major == 10 && version.Minor == 0 && version.Build >= 19041 && version.Build < 22000;
        }
        /// <summary>
        /// Anything above 10.0 counts, as does 10.0.22621 and later. Builds 22000 to 22620 pass
        /// neither this check nor the Windows 10 check, whose upper bound is 22000. So 10.0.22000
        /// is rejected, while 10.0.19045 and 10.0.22631 pass.
        /// </summary>
        private static bool IsWindows11_22H2_OrLater(Version version)
        {
            // Check if it's Windows 11 22H2 (10.0.22621) or later
            return version.Major > 10 || (version.Major == 10 && version.Minor > 0) ||
                   (version.Major == 10 && version.Minor == 0 && version.Build >= 22621);
        }

        /// <summary>
        /// Check if this is a supported version of Windows
        /// </summary>
        private BAReturnCode CheckWindowsVersion()
        {
            Display _bundleUiLevel = _burnVariableProvider.WixBundleUILevel;
            bool isUiVisible = (_bundleUiLevel == Display.Full);

            //Check current OS Architecture
            Architecture osArchitecture = RuntimeInformation.OSArchitecture;

            // This checks the OS architecture, not the process's, so a 32-bit process on 64-bit
            // Windows passes.
            if (osArchitecture != Architecture.X64)
            {
                Logger.Instance.Log(LogLevel.ERROR, $"Unsupported OS architecture ({osArchitecture}). " +
                                                    $"Only the x64 OS architecture is supported");
                // Popups appear only with full UI; passive and silent runs only log and return the
                // code.
                if (isUiVisible)
                {
                    var err1 = _installerModel.LocalizationProvider.GetString("IDS_Error_Unsupported_Cpu_Architecture");
                    var err2 = _installerModel.LocalizationProvider.GetString("IDS_Error_Supported_Cpu_Architectures");
                    var errTitle = _installerModel.LocalizationProvider.GetString("IDS_Error_Unsupported_Cpu_Architecture_Title");
                    System.Windows.MessageBox.Show(err1 + Environment.NewLine + Environment.NewLine + err2, errTitle,
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                return BAReturnCode.WrongCpuArchitecture;
            }
            else
            {
                Logger.Instance.Log(LogLevel.INFO, $"Current OS Architecture ({osArchitecture}) is OK.");
            }

            // Get the OS version
            Version osVersion = _osSystem.GetOSVersion();
            // Both conditions must hold: the version must reach the bundle's MinSupportedOsVersion
            // and fall inside one of the two accepted ranges, so the stricter of the two decides.
            bool isOsVersionUnsupported = osVersion < _installerModel.Bundle.MinSupportedOsVersion || !(IsWindows10_20H1_OrLater(osVersion) || IsWindows11_22H2_OrLater(osVersion));
            if (isOsVersionUnsupported)
            {
                Logger.Instance.Log(LogLevel.ERROR, $"Current OS version ({osVersion}) is not supported." +
                        $" Supported versions are Windows 10 20H1 or later and Windows 11 22H2 or later.");
                if (isUiVisible)
                {
                    var err1 = _installerModel.LocalizationProvider.GetString("IDS_Error_Unsupported_Windows_Version");
                    var err2 = _installerModel.LocalizationProvider.GetString("IDS_Error_Supported_Windows_Versions");
                    var errTitle = _installerModel.LocalizationProvider.GetString("IDS_Error_Unsupported_Windows_Version_Title");
                    System.Windows.MessageBox.Show(err1 + Environment.NewLine + Environment.NewLine + err2, errTitle,
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                return BAReturnCode.WrongCpuArchitecture;
            }
            else
            {
                Logger.Instance.Log(LogLevel.INFO, $"Current OS Version ({osVersion}) is OK.");
            }

            return BAReturnCode.Success;
        }

        /// <summary>
        /// Check whether the system is an ICPS eligible platform by checking the CSME bit
        /// </summary>
        private BAReturnCode CheckIcpsCsmeBit()
        {
            // Exceptions from loading or calling the native library are not caught on the way out
            // of EvaluateLaunchConditions.
            bool isIcpsCsmeBitSet = IsICPSEnabled();
            Logger.Instance.Log(LogLevel.INFO, $"ICPS CSME bit is {(isIcpsCsmeBitSet ? 1 : 0)}");
            if (isIcpsCsmeBitSet)
            {
                _eligibilityStatus = IcpsEligibilityStatus.EligibleIcpsCsmBitSet;
                return BAReturnCode.Success;
            }
            else
            {
                _eligibilityStatus = IcpsEligibilityStatus.Ineligible;
                return BAReturnCode.NotEligibleMachine;
            }
        }

        /// <summary>
        /// Check if a manufacturer ID string matches a manufacturer from the record ManufacturerInfo
        /// </summary>
        private static bool IsManufacturerFrom(ManufacturerInfo manufacturerInfo, string manufacturerIdString)
        {
            foreach (string fruName in manufacturerInfo.NameVariants)
            {
                // This is a whole-string ordinal match that ignores case: "INTEL CORPORATION"
                // matches, "Intel Corp." does not. An empty ID matches no variant, and a null ID
                // throws.
                if (manufacturerIdString.Equals(fruName, StringComparison.OrdinalIgnoreCase))
                {
                    // Manufacturer ID string matches!
                    Logger.Instance.Log(LogLevel.INFO, $"Manufacturer ID '{manufacturerIdString}' is from {manufacturerInfo.ShortName}");
                    return true;
                }
            }
            // No match was found
            Logger.Instance.Log(LogLevel.INFO, $"Manufacturer ID '{manufacturerIdString}' is NOT from {manufacturerInfo.ShortName}");
            return false;
        }

        /// <summary>
        /// Check if a manufacturer ID string matches an Intel manufacturer
        /// </summary>
        private static bool IsIntelManufacturer(string manufacturerId)
        {
            // To accept another spelling reported by a machine, add it here; matching is exact
            // apart from case.
            ManufacturerInfo intelManufacturer = new ManufacturerInfo("Intel",
                new[]
                {
                    "Intel",                                     //Typical Torritix
                    "Intel Corporation",                         //Intel SMBIOS
                    "Intel(R) Corporation"                       //Typical Intel Dev
                });

            return IsManufacturerFrom(intelManufacturer, manufacturerId);
        }

        /// <summary>
        /// Check if a manufacturer ID string matches a Torritix manufacturer
        /// </summary>
        private static bool IsTorritixManufacturer(string manufacturerId)
        {
            ManufacturerInfo torritixManufacturer = new ManufacturerInfo("Torritix",
                new[]
                {
                    "Torritix",                    //Typical Torritix Commercial
                    "Torritix Inc.",               //Torritix OEM
                    "Torritix Technologies Inc."   //Torritix BIOS for recent machines (2023+)
                });

            return IsManufacturerFrom(torritixManufacturer, manufacturerId);
        }

        /// <summary>
        /// Check whether a Torritix system model is a commercial one, based on the criteria that
        /// it should start with 'Latitude', 'Optiplex', 'Precision' or 'TORRITIX PRO'.
        /// Currently, the model string examples are:
        /// |   Model name     |    Type      |    Context                 |   Decision  
        /// |------------------|--------------|----------------------------|-------
        /// | Latitude 7490    | Commercial   |    -                       |   YES
        /// | OptiPlex 7000    | Commercial   |    -                       |   YES
        /// | Precision 5550   | Commercial   |    -                       |   YES
        /// | Torritix Pro QC16250 | Commercial   |    -                       |   YES
        /// | Inspiron 537     | Consumer     |    -                       |   NO
        /// | Inspiron 14 5430 | Consumer     |    -                       |   NO
        /// | System Product Name | Consumer  |    Workaround: Torritix OEM    |   NO
        /// | system           | Consumer     |    Workaround: Torritix OEM    |   NO
        /// </summary>
        private static bool IsTorritixCommercialProduct(string model)
        {
            // This is a case-insensitive prefix match, so "OptiPlex 7000" matches "Optiplex" and
            // "Latitude 7490" matches. "Inspiron 14 5430" and "System Product Name" do not.
            string[] commercialProductFamilies = { "Latitude", "Optiplex", "Precision", "Torritix Pro" };

            foreach (string family in commercialProductFamilies)
            {
                if (model.StartsWith(family, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Instance.Log(LogLevel.INFO, $"Model '{model}' is a Torritix commercial model");
                    return true;
                }
            }

            Logger.Instance.Log(LogLevel.INFO, $"Model '{model}' is NOT a Torritix commercial model, i.e. is a Torritix consumer model");
            return false;
        }

        /// <summary>
        /// Check ICPS eligibility by machine manufacturer and model
        /// </summary>
        private BAReturnCode CheckIcpsTorritixEligibility()
        {
            //Gets system informatiion
            SystemInformationData systemInformation = SystemInformationProvider.GetSystemInformation();
            Logger.Instance.Log(LogLevel.DEBUG, $"System information: {systemInformation}");

            // Check system manufacturer
            if (IsTorritixManufacturer(systemInformation.SystemVendor))
            {
                Logger.Instance.Log(LogLevel.INFO, "System vendor is '" + systemInformation.SystemVendor + "', this is a TORRITIX System");

                //Check  ICPS TORRITIX COMMERCIAL
                if (IsTorritixCommercialProduct(systemInformation.SystemModel))
                {
                    Logger.Instance.Log(LogLevel.INFO, "Torritix system '" + systemInformation.SystemModel + "' is commercial, going to install all features");
                    _eligibilityStatus = IcpsEligibilityStatus.EligibleTorritixCommercialSystem;
                    return BAReturnCode.Success;
                }

                //ICPS TORRITIX CONSUMER
                Logger.Instance.Log(LogLevel.INFO, $"Torritix system '{systemInformation.SystemModel}' is CONSUMER, checking for CPU and Wifi adapter manufacturers");
                // Only the first CPU and the first Wi-Fi adapter are checked. An empty list yields
                // "", which is never an Intel name, so such a consumer system gets ICM mode.
                string cpuManufacturerId = systemInformation.CPUsInformation.Length > 0 ? systemInformation.CPUsInformation[0].Vendor : "";
                string wifiAdapterManufacturerId = systemInformation.WifiAdaptersInformation.Length > 0 ? systemInformation.WifiAdaptersInformation[0].Vendor : "";

                //Check CPU and Wifi adapter manufacturers for the ICPS FULL MODE (vs LITE MODE)
                bool isCpuFromIntel = IsIntelManufacturer(cpuManufacturerId);
                bool isWifiAdapterFromIntel = IsIntelManufacturer(wifiAdapterManufacturerId);
                Logger.Instance.Log(LogLevel.INFO, $"CPU manufacturer '{cpuManufacturerId}' is '{(isCpuFromIntel ? "INTEL" : "NON-INTEL")}' ");
                Logger.Instance.Log(LogLevel.INFO, $"Wi-Fi adapter '{wifiAdapterManufacturerId}' is '{(isWifiAdapterFromIntel ? "INTEL" : "NON-INTEL")}' ");

                // Full mode needs both parts from Intel; a single non-Intel part is enough for ICM
                // mode.
                if (isCpuFromIntel && isWifiAdapterFromIntel)
                {
                    Logger.Instance.Log(LogLevel.INFO, $"Both CPU and Wi-Fi adapter are from Intel, going to install all features");
                    _eligibilityStatus = IcpsEligibilityStatus.EligibleTorritixConsumerSystemFullMode;
                }
                else
                {
                    Logger.Instance.Log(LogLevel.INFO, $"CPU or Wi-Fi Adapter are non-Intel, installing ICM Operation mode (Prioritization only)");
                    _eligibilityStatus = IcpsEligibilityStatus.EligibleTorritixConsumerSystemIcmMode;
                }
                // Every system with a Torritix vendor is eligible; the model and components only
                // choose between commercial, full and ICM status.
                return BAReturnCode.Success;
            }
            else
            {
                Logger.Instance.Log(LogLevel.INFO, "System vendor is '" + systemInformation.SystemVendor + "', this is NOT a TORRITIX System");

                _eligibilityStatus = IcpsEligibilityStatus.Ineligible;
                return BAReturnCode.NotEligibleMachine;
            }
        }

        /// <summary>
        /// Check whether the system is an ICPS eligible platform
        /// </summary>
        private BAReturnCode CheckIcpsEligibility()
        {
            // Check whether the WiX bootstrapper UI level is FULL UI
            Display _bundleUiLevel = _burnVariableProvider.WixBundleUILevel;
            bool isUiVisible = (_bundleUiLevel == Display.Full);

            //Check by ICPS bit
            Logger.Instance.Log(LogLevel.INFO, $"Checking ICPS machine eligibility by ICPS CSME bit");
            // The CSME bit takes precedence: when it is set, the manufacturer check is skipped and
            // the status stays EligibleIcpsCsmBitSet. When it is not set, the status is reset to
            // Ineligible before the Torritix check runs.
            BAReturnCode icpsCsmeBitCheckResult = CheckIcpsCsmeBit();
            if (icpsCsmeBitCheckResult == BAReturnCode.Success)
            {
                Logger.Instance.Log(LogLevel.INFO, "MACHINE IS ELIGIBLE FOR ICPS because ICPS CSME bit is set");
                return BAReturnCode.Success;
            }
            else
            {
                Logger.Instance.Log(LogLevel.INFO, $"CheckIcpsCsmeBit() returned {icpsCsmeBitCheckResult}, Checking eligibility by Torritix system...");
            }

            //Check by machine brands (currently Torritix -> ICPS can run on Torritix machines)
            BAReturnCode torritixMachineEligibilityCheckResult = CheckIcpsTorritixEligibility();
            if (torritixMachineEligibilityCheckResult == BAReturnCode.Success)
            {
                Logger.Instance.Log(LogLevel.INFO, "MACHINE IS ELIGIBLE FOR ICPS because it is a supported Torritix System");
                return BAReturnCode.Success;
            }

            Logger.Instance.Log(LogLevel.ERROR, $"MACHINE IS NOT ELIGIBLE FOR ICPS");
            // As in CheckWindowsVersion, the popup is shown only with full UI.
            if (isUiVisible)
            {
                var err1 = _installerModel.LocalizationProvider.GetString("IDS_Error_Ineligible_Machine");
                var err2 = _installerModel.LocalizationProvider.GetString("IDS_Error_Eligible_Machines");
                var errTitle = _installerModel.LocalizationProvider.GetString("IDS_Error_Ineligible_Machine_Title");
                System.Windows.MessageBox.Show(err1 + Environment.NewLine + Environment.NewLine + err2, errTitle,
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            return BAReturnCode.NotEligibleMachine;
        }

        /// <summary>
        /// The three eligible statuses map to full ICPS mode, the ICM consumer status maps to
        /// ICM-only, and Ineligible maps to None. The casts require the provider to be a
        /// BurnVariableProviderIcps; any other type throws InvalidCastException.
        /// </summary>
        protected override void DetectComplete(DetectCompleteEventArgs e)
        {
            Logger.Instance.Log(LogLevel.INFO, $"Current eligibilityStatus is {_eligibilityStatus}");
            // Set the burn variable that indicates what kind of ICPS operation mode is possible for this machine
            switch (_eligibilityStatus)
            {
                case IcpsEligibilityStatus.EligibleIcpsCsmBitSet:
                case IcpsEligibilityStatus.EligibleTorritixCommercialSystem:
                case IcpsEligibilityStatus.EligibleTorritixConsumerSystemFullMode:
                    ((BurnVariableProviderIcps)_burnVariableProvider).CurrentIcpsInstallationMode = BurnVariableProviderIcps.IcpsInstallationMode.FullIcpsMode;
                    break;
                case IcpsEligibilityStatus.EligibleTorritixConsumerSystemIcmMode:
                    ((BurnVariableProviderIcps)_burnVariableProvider).CurrentIcpsInstallationMode = BurnVariableProviderIcps.IcpsInstallationMode.IcmOnlyMode;
                    break;
                default:
                    ((BurnVariableProviderIcps)_burnVariableProvider).CurrentIcpsInstallationMode = BurnVariableProviderIcps.IcpsInstallationMode.None;
                    break;
            }

            // Set the burn variable that indicates why this machine is eligible (or not) for ICPS operation
            ((BurnVariableProviderIcps)_burnVariableProvider).CurrentIcpsEligibilityStatus = _eligibilityStatus;

            Logger.Instance.Log(LogLevel.INFO, $"CurrentIcpsInstallationMode  burn variable set to {((BurnVariableProviderIcps)_burnVariableProvider).CurrentIcpsInstallationMode}");
            Logger.Instance.Log(LogLevel.INFO, $"CurrentIcpsEligibilityStatus burn variable set to {((BurnVariableProviderIcps)_burnVariableProvider).CurrentIcpsEligibilityStatus}");

            base.DetectComplete(e);
        }

        /// <summary>
        /// Base handling runs first for every package. Driver detection runs only for the package
        /// whose ID equals "ICPS_InstallDriverInstallerExe", compared ordinally and
        /// case-sensitively.
        /// </summary>
        public override void DetectPackageBegin(object sender, DetectPackageBeginEventArgs e)
        {
            base.DetectPackageBegin(sender, e);

            string packageId = e.PackageId;
            if (!(packageId.Equals("ICPS_InstallDriverInstallerExe")))
            {
                return;
            }

            try
            {
                //ICPS - Actual detection code is here
                bool detectedInstalled = _pnpUtilExecutor.IsIcpsInstallDriverInstalled();
                Logger.Instance.Log(LogLevel.INFO, $"ICPS Install Driver is {(detectedInstalled ? "" : "NOT")} installed.");
                ((BurnVariableProviderIcps)_burnVariableProvider).ICPS_InstallDriverInstallerExe_Installed = detectedInstalled;
            }
            catch (Exception exception)
            {
                // A detection failure is not ignored: the return code becomes InitializationFailed
                // and e.Cancel asks the engine to stop detection.
                Logger.Instance.Log(LogLevel.ERROR, $"Exception occurred while attempting to detect ICPS_InstallDriverInstallerExe: {exception}");
                _installerModel.ReturnCode = IDK.Core.ReturnCodes.BAReturnCode.InitializationFailed;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The checks run in order: base launch conditions, then the uninstall/cache bypass, then
        /// the OS version, then eligibility. The first failure is returned and the later checks do
        /// not run.
        /// </summary>
        protected override BAReturnCode EvaluateLaunchConditions()
        {
            //Checks for admin priviliges and launch condition (incompatible products (?) and custom conditions if any)
            BAReturnCode launchConditionCheckResult = base.EvaluateLaunchConditions();
            if (launchConditionCheckResult != BAReturnCode.Success)
            {
                if (launchConditionCheckResult == BAReturnCode.WrongCpuArchitecture)
                {
                    Logger.Instance.Log(LogLevel.INFO, $"base.EvaluateLaunchConditions returned {launchConditionCheckResult}, calling  CheckWindowsVersion() to show error popups");
                    // CheckWindowsVersion is called here only for its popups and logging; the base
                    // result is returned either way. Success means its criteria disagree with the
                    // bundle's conditions.
                    BAReturnCode unsupportedCpuArchFailure = CheckWindowsVersion();
                    if (unsupportedCpuArchFailure == BAReturnCode.Success)
                    {
                        Logger.Instance.Log(LogLevel.ERROR, "WARNING, CheckWindowsVersion() behavior is not consistent with setup.xml! Please check the value of the MinSupportedOsVersion element.");
                    }
                }
                return launchConditionCheckResult;
            }

            //Skip Checking the OS version and ICPS eligibility if the launch action is uninstall or cache
            if (_installerModel.LaunchAction == LaunchAction.Uninstall || _installerModel.LaunchAction == LaunchAction.Cache)
            {
                // Returning here leaves _eligibilityStatus at Ineligible, so uninstall and cache
                // runs publish installation mode None.
                return BAReturnCode.Success;
            }

            // Check whether this is a machine with a supported OS version for ICPS installation,
            BAReturnCode windowsVersionCheckResult = CheckWindowsVersion();
            if (windowsVersionCheckResult != BAReturnCode.Success)
            {
                return windowsVersionCheckResult;
            }

            // Check whether this is an ICPS machine or supports ICPS installation,
            BAReturnCode icpsMachineCheckResult = CheckIcpsEligibility();
            if (icpsMachineCheckResult != BAReturnCode.Success)
            {
                return icpsMachineCheckResult;
            }

            //If all else succeeded, return Success
            return BAReturnCode.Success;
        }

    }
}
