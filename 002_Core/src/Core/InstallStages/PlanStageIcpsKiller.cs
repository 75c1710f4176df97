/*
 * Drives Burn planning for the ICPS bundle. For an Install launch, PlanBegin reads the eligibility
 * status from the Burn variables and picks one package id to exclude. PlanPackage then forces
 * every other package Present and the excluded one Absent. On Uninstall, only cached packages are
 * removed, except InfPackages whose uninstall is disabled. PlanBegin must run before the
 * PlanPackage calls, because it sets the excluded id, and an Ineligible or unrecognized status
 * cancels the plan.
 */
using CommonIcpsKillerBa.Core.BurnVariables;
using IDK.Core.Context;
using IDK.Core.InstallStages;
using IDK.MVVM.Model.Data;
using CommonUtils.OsDebugLog;
using LaunchAction = WixToolset.BootstrapperApplicationApi.LaunchAction;
using PlanBeginEventArgs = WixToolset.BootstrapperApplicationApi.PlanBeginEventArgs;
using PlanCompleteEventArgs = WixToolset.BootstrapperApplicationApi.PlanCompleteEventArgs;
using PlanPackageBeginEventArgs = WixToolset.BootstrapperApplicationApi.PlanPackageBeginEventArgs;
using RequestState = WixToolset.BootstrapperApplicationApi.RequestState;

namespace CommonIcpsKillerBa.Core.InstallStages
{

    class PlanStageIcpsKiller : IDK.Core.InstallStages.PlanStage
    {
        /// <summary>
        /// An empty id excludes nothing; it stays empty for launch actions other than Install and
        /// when planning is cancelled.
        /// </summary>
        private string _packageIdNotToInstall = "";

        public PlanStageIcpsKiller(InstallStageContext installStageContext) : base(installStageContext) { }

        public override void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            base.PlanBegin(sender, e);
 
            // For any action other than Install, eligibility is not consulted and no package is
            // excluded.
            if (_installerModel.LaunchAction != LaunchAction.Install)
            {
                return;
            }
            // The cast requires the injected provider to be a BurnVariableProviderIcps; any other
            // provider type throws InvalidCastException here.
            DetectStageIcpsKiller.IcpsEligibilityStatus currentEligibilityStatus = ((BurnVariableProviderIcps)_burnVariableProvider).CurrentIcpsEligibilityStatus;
            switch (currentEligibilityStatus)
            {
                case DetectStageIcpsKiller.IcpsEligibilityStatus.EligibleTorritixCommercialSystem:
                case DetectStageIcpsKiller.IcpsEligibilityStatus.EligibleTorritixConsumerSystemFullMode:
                case DetectStageIcpsKiller.IcpsEligibilityStatus.EligibleTorritixConsumerSystemIcmMode:
                    // These three statuses all keep the extension driver package from being
                    // installed.
                    _packageIdNotToInstall = "ICPSExtensionDriver";
                    break;
                case DetectStageIcpsKiller.IcpsEligibilityStatus.EligibleIcpsCsmBitSet:
                    // This status instead keeps the install driver installer package from being
                    // installed.
                    _packageIdNotToInstall = "ICPS_InstallDriverInstallerExe";
                    break;
                case DetectStageIcpsKiller.IcpsEligibilityStatus.Ineligible:
                default:
                    Logger.Instance.Log(LogLevel.ERROR, $"Possible bug, reached planning stage with an eligibility status of {currentEligibilityStatus}, aborting");
                    // Setting Cancel stops the plan; the log line after the switch still runs and
                    // reports an empty package id.
                    e.Cancel = true;
                    break;
            }

            Logger.Instance.Log(LogLevel.INFO, $"Exiting PlanBegin(), currentEligibilityStatus={currentEligibilityStatus}, packageIdNotToInstall='{_packageIdNotToInstall}'");
        }

        protected override RequestState PlanPackage(string packageId, RequestState recommendedState, bool cached)
        {
            RequestState overridingState = recommendedState;
            Package package = _installerModel.Bundle.Packages[packageId];
            // A package the engine would leave untouched stays untouched, whatever the launch
            // action.
            if (recommendedState == RequestState.None)
            {
                return overridingState;
            }
            switch (_installerModel.LaunchAction)
            {
                /*
                 * Overriding PlanPackageRequestState to Absent replaces per package messages with what we want:
                 *     "Applying changes"
                 *     "Change changes successfully applied".
                 * Unfortunately the package RollbackState still says "This package was not installed" which is baked in the bootstrap engine?
                 * Remember that the uninstall LaunchAction 'install' triggers a package uninstall upon session commit.
                 *
                 * An alternative method would have been to override ExecutePackageBegin() but this seems a better approach.
                 */
                case LaunchAction.Install:
                    // Combined with the 'Condition ICPSUNINSTALL' in DA xml, this will make sure we
                    // only remove the correct package
                    if (!packageId.Equals(_packageIdNotToInstall))
                    {
                        // Example: with status EligibleIcpsCsmBitSet,
                        // "ICPS_InstallDriverInstallerExe" gets Absent and "ICPSExtensionDriver"
                        // gets Present; the comparison is ordinal and case-sensitive.
                        overridingState = RequestState.Present;
                    }
                    else
                    {
                        overridingState = RequestState.Absent;
                    }
                    break;
                case LaunchAction.Uninstall:
                    // A package is removed only if it is cached, and an InfPackage with
                    // UninstallEnabled false is left alone even when cached.
                    if ((package is InfPackage infPackage && !infPackage.UninstallEnabled) || !cached)
                    {
                        overridingState = RequestState.None;
                    }
                    else
                    {
                        overridingState = RequestState.Absent;
                    }
                    break;
                // Other launch actions keep the engine's recommended state.
                default:
                    break;
            }
            return overridingState;
        }
    }
    
}
