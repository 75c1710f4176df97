// Stand-in for the maker's IDK: the plan stage, whose handlers CoreBA subscribes to the engine's plan events.
namespace IDK.Core.InstallStages
{
    using CommonUtils.OsDebugLog;
    using IDK.Core.BurnVariables;
    using IDK.Core.Context;
    using IDK.Core.Shared.Core.Models;
    using WixToolset.BootstrapperApplicationApi;

    public class PlanStage
    {
        protected InstallerModel _installerModel;
        protected BurnVariableProvider _burnVariableProvider;

        public PlanStage(InstallStageContext installStageContext)
        {
            _installerModel = installStageContext.InstallerModel;
            _burnVariableProvider = installStageContext.BurnVariableProvider;
        }

        public virtual void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            Logger.Instance.Log(LogLevel.Debug, $"Planning {_installerModel.LaunchAction} of {e.PackageCount} packages");
        }

        /// <summary>Gives the engine the state that <see cref="PlanPackage"/> asks for.</summary>
        public void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            e.State = PlanPackage(e.PackageId, e.RecommendedState, e.Cached);
            Logger.Instance.Log(LogLevel.Info, $"Planned package {e.PackageId}: {e.State} (recommended {e.RecommendedState}, cached: {e.Cached})");
        }

        protected virtual RequestState PlanPackage(string packageId, RequestState recommendedState, bool cached)
        {
            return recommendedState;
        }
    }
}
