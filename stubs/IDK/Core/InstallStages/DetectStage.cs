// Stand-in for the maker's IDK: the detect stage, whose handlers CoreBA subscribes to the engine's detect events.
namespace IDK.Core.InstallStages
{
    using System.Security.Principal;
    using CommonUtils.OsDebugLog;
    using CommonUtils.OsSystem;
    using CommonUtils.OsSystem.PnP;
    using IDK.Core.BurnVariables;
    using IDK.Core.Context;
    using IDK.Core.ReturnCodes;
    using IDK.Core.Shared.Core.Models;
    using WixToolset.BootstrapperApplicationApi;

    public class DetectStage
    {
        protected IPnPDevice _pnpDevice;
        protected BurnVariableProvider _burnVariableProvider;
        protected InstallerModel _installerModel;
        protected IOsSystem _osSystem;

        public DetectStage(InstallStageContext installStageContext)
        {
            _pnpDevice = installStageContext.PnPDevice;
            _burnVariableProvider = installStageContext.BurnVariableProvider;
            _installerModel = installStageContext.InstallerModel;
            _osSystem = installStageContext.OsSystem;
        }

        /// <summary>Evaluates the launch conditions before anything is detected; a failure sets the return code and
        /// cancels the detection.</summary>
        public virtual void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            BAReturnCode result = EvaluateLaunchConditions();
            if (result != BAReturnCode.Success)
            {
                Logger.Instance.Log(LogLevel.Error, $"Launch conditions not met ({result}), cancelling detection");
                _installerModel.ReturnCode = result;
                e.Cancel = true;
            }
        }

        public virtual void DetectPackageBegin(object sender, DetectPackageBeginEventArgs e)
        {
            Logger.Instance.Log(LogLevel.Debug, $"Detecting package {e.PackageId}");
        }

        public void DetectComplete(object sender, DetectCompleteEventArgs e) => DetectComplete(e);

        protected virtual void DetectComplete(DetectCompleteEventArgs e)
        {
            Logger.Instance.Log(LogLevel.Info, $"Detection complete (status 0x{e.Status:X8})");
        }

        /// <summary>The user's administrator rights, then setup.xml's launch condition: a Windows no older than the
        /// bundle's MinSupportedOsVersion.</summary>
        protected virtual BAReturnCode EvaluateLaunchConditions()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    Logger.Instance.Log(LogLevel.Error, $"User '{identity.Name}' has no administrator rights");
                    return BAReturnCode.InitializationFailed;
                }
            }

            var osVersion = _osSystem.GetOSVersion();
            if (osVersion < _installerModel.Bundle.MinSupportedOsVersion)
            {
                Logger.Instance.Log(LogLevel.Error, $"OS version {osVersion} is older than {_installerModel.Bundle.MinSupportedOsVersion}");
                return BAReturnCode.WrongCpuArchitecture;
            }

            return BAReturnCode.Success;
        }
    }
}
