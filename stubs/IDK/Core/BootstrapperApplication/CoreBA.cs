// Stand-in for the maker's IDK: a BA that initializes its interfaces, its model and its install stages, then runs
// detect, plan and apply through the stages, and quits with the model's return code.
namespace IDK.Core.BootstrapperApplication
{
    using System;
    using System.IO.Abstractions;
    using System.Threading;
    using System.Windows;
    using CommonUtils.OsDebugLog;
    using CommonUtils.OsExecute;
    using CommonUtils.OsSystem;
    using CommonUtils.OsSystem.PnP;
    using IDK.Core.BurnVariables;
    using IDK.Core.BurnVariables.Context;
    using IDK.Core.Context;
    using IDK.Core.InstallStages;
    using IDK.Core.ReturnCodes;
    using IDK.Core.Shared.Core.Models;
    using WixToolset.BootstrapperApplicationApi;

    public class CoreBA : WixToolset.BootstrapperApplicationApi.BootstrapperApplication
    {
        protected BurnVariableProvider _burnVariableProvider;
        protected InstallerModel _installerModel;
        protected DetectStage _detectStage;
        protected PlanStage _planStage;

        private int _detectStatus;
        private int _planStatus;
        private int _exitCode;

        protected virtual void InitializeBAInterfaces(CoreBAContext coreBAContext)
        {
            _burnVariableProvider = coreBAContext.BurnVariableProvider ?? new BurnVariableProvider(new BurnVariableProviderContext()
            {
                Engine = this.engine,
                FileSystem = coreBAContext.FileSystem,
                BootstrapperCommand = this.Command,
            });
        }

        protected virtual void InitializeInstallerModel(InstallDataContext installDataContext)
        {
            _installerModel = new InstallerModel(installDataContext);
        }

        protected virtual void InitializeInstallStages(InstallStageContext installStageContext)
        {
            _detectStage = new DetectStage(installStageContext);
            _planStage = new PlanStage(installStageContext);
        }

        protected override void Run()
        {
            if (this.Command.Display == Display.Full)
            {
                RunInApplication();
            }
            else if (Initialize())
            {
                DetectPlanApply();
            }

            Logger.Instance.Log(LogLevel.Info, $"Quitting with {_exitCode}");
            this.engine.Quit(_exitCode);
        }

        // The full UI runs in a WPF application on an STA thread: the BA shows its windows there and may shut it down
        // while it initializes, in which case nothing is detected.
        private void RunInApplication()
        {
            var thread = new Thread(() =>
            {
                var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                application.Startup += (sender, e) =>
                {
                    if (Initialize())
                    {
                        application.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            DetectPlanApply();
                            application.Shutdown();
                        }));
                    }
                    else
                    {
                        application.Shutdown();
                    }
                };
                application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        private bool Initialize()
        {
            try
            {
                var fileSystem = new FileSystem();
                InitializeBAInterfaces(new CoreBAContext() { FileSystem = fileSystem });
                InitializeInstallerModel(new InstallDataContext()
                {
                    LaunchAction = this.Command.Action,
                    FileSystem = fileSystem,
                    BundleFolder = AppDomain.CurrentDomain.BaseDirectory,
                });
                InitializeInstallStages(new InstallStageContext()
                {
                    InstallerModel = _installerModel,
                    BurnVariableProvider = _burnVariableProvider,
                    PnPDevice = new PnPDevice(new OsExecute()),
                    OsSystem = new OsSystem(),
                });
            }
            catch (Exception exception)
            {
                Logger.Instance.Log(LogLevel.Error, $"BA initialization failed: {exception}");
                _exitCode = (int)BAReturnCode.InitializationFailed;
                return false;
            }

            DetectBegin += _detectStage.DetectBegin;
            DetectPackageBegin += _detectStage.DetectPackageBegin;
            DetectComplete += _detectStage.DetectComplete;
            DetectComplete += (sender, e) => _detectStatus = e.Status;
            PlanBegin += _planStage.PlanBegin;
            PlanPackageBegin += _planStage.PlanPackageBegin;
            PlanComplete += (sender, e) => _planStatus = e.Status;
            return true;
        }

        private void DetectPlanApply()
        {
            this.engine.Detect();
            if (_detectStatus == 0 && _installerModel.ReturnCode == BAReturnCode.Success)
            {
                this.engine.Plan(_installerModel.LaunchAction);
                if (_planStatus == 0)
                {
                    this.engine.Apply(IntPtr.Zero);
                }
            }

            // A stage's failure is in the model's return code; else a cancelled detection or plan quits with its status.
            _exitCode = _installerModel.ReturnCode != BAReturnCode.Success ? (int)_installerModel.ReturnCode
                : _detectStatus != 0 ? _detectStatus : _planStatus;
        }
    }
}
