/*
 * Exposes three custom Burn engine variables as typed properties read from and written to the
 * engine's numeric variable store. Each getter returns a default (None, Ineligible or false) when
 * the variable does not exist. Each setter writes only when the variable already exists, so an
 * assignment never creates a variable the bundle did not declare. Enum values are cast directly to
 * and from the stored long, so each member's numeric value is the number kept in the engine.
 */
using CommonIcpsKillerBa.Core.InstallStages;
using IDK.Core.BurnVariables;
using IDK.Core.BurnVariables.Context;

namespace CommonIcpsKillerBa.Core.BurnVariables
{
    internal class BurnVariableProviderIcps : BurnVariableProvider
    {
        public enum IcpsInstallationMode
        {
            None,
            FullIcpsMode,
            IcmOnlyMode
        }
        // Burn numeric (0=None, 1=FullIcpsMode, 2=IcmOnlyMode)
        public const string CustomBurn_IcpsInstallationMode = "IcpsInstallationMode";
        public const string CustomBurn_IcpsEligibilityStatus = "IcpsEligibilityStatus";
        public const string CustomBurn_ICPS_InstallDriverInstallerExe_Installed = "ICPS_InstallDriverInstallerExe_Installed";

        public BurnVariableProviderIcps(BurnVariableProviderContext burnVariableProviderContext) : base(burnVariableProviderContext) { }

        /// <summary>
        /// The stored number is cast without a range check, so a value outside 0 to 2 produces an
        /// unnamed enum value instead of an error.
        /// </summary>
        public virtual IcpsInstallationMode CurrentIcpsInstallationMode
        {
            get
            {
                if (!_engine.ContainsVariable(CustomBurn_IcpsInstallationMode))
                    return IcpsInstallationMode.None;
                return (IcpsInstallationMode) _engine.GetVariableNumeric( CustomBurn_IcpsInstallationMode);
            }
            set
            {
                if (_engine.ContainsVariable(CustomBurn_IcpsInstallationMode))
                    _engine.SetVariableNumeric(CustomBurn_IcpsInstallationMode, (long) value);
            }
        }

        /// <summary>
        /// A missing variable reads as Ineligible, which PlanStageIcpsKiller.PlanBegin treats as a
        /// reason to cancel planning.
        /// </summary>
        public virtual DetectStageIcpsKiller.IcpsEligibilityStatus CurrentIcpsEligibilityStatus
        {
            get
            {
                if(!_engine.ContainsVariable(CustomBurn_IcpsEligibilityStatus))
                    return DetectStageIcpsKiller.IcpsEligibilityStatus.Ineligible;
                return (DetectStageIcpsKiller.IcpsEligibilityStatus)_engine.GetVariableNumeric(CustomBurn_IcpsEligibilityStatus);
            }
            set
            {
                if(_engine.ContainsVariable(CustomBurn_IcpsEligibilityStatus))
                    _engine.SetVariableNumeric(CustomBurn_IcpsEligibilityStatus, (long)value);
            }
        }

        /// <summary>
        /// Any nonzero stored number reads as true; the setter writes 1 for true and 0 for false.
        /// </summary>
        public virtual bool ICPS_InstallDriverInstallerExe_Installed
        {
            get
            {
                if (!_engine.ContainsVariable(CustomBurn_ICPS_InstallDriverInstallerExe_Installed))
                    return false;

                return _engine.GetVariableNumeric(CustomBurn_ICPS_InstallDriverInstallerExe_Installed) != 0;
            }
            set
            {
                if(_engine.ContainsVariable(CustomBurn_ICPS_InstallDriverInstallerExe_Installed))
                    _engine.SetVariableNumeric(CustomBurn_ICPS_InstallDriverInstallerExe_Installed, value ? 1: 0);
            }
        }
    }
}
