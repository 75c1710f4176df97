namespace CommonIcpsKillerBa.Tests
{
    using System;
    using System.IO;
    using System.IO.Abstractions;
    using CommonIcpsKillerBa.Core.BurnVariables;
    using CommonUtils.OsExecute;
    using CommonUtils.OsSystem;
    using CommonUtils.OsSystem.PnP;
    using IDK.Core.BurnVariables.Context;
    using IDK.Core.Context;
    using IDK.Core.Shared.Core.Models;
    using WixToolset.BootstrapperApplicationApi;

    /// <summary>
    /// What the install stages are built from, joined as CoreBA and ConnectivityBA join it: the Burn stand-in's engine
    /// and the model over a bundle's setup.xml (by default the one shipped beside the BA), the BA's variable provider,
    /// pnputil and the OS.
    /// </summary>
    internal sealed class JoinedStages
    {
        public JoinedStages(LaunchAction action, string bundleFolder = null)
        {
            // Defaults to the build output folder, where setup.xml and en-US.wxl must sit.
            bundleFolder = bundleFolder ?? AppDomain.CurrentDomain.BaseDirectory;
            // Engine and Model are pointed at the same setup.xml path; Display.None asks for no
            // UI.
            Engine = new Engine(Path.Combine(bundleFolder, InstallerModel.BUNDLE_DATA_FILE), new BootstrapperCommand(action, Display.None), "/opt/icps/setup");
            // One FileSystem is shared by the variable provider and the model.
            var fileSystem = new FileSystem();
            Variables = new BurnVariableProviderIcps(new BurnVariableProviderContext() { Engine = Engine, FileSystem = fileSystem });
            Model = new InstallerModel(new InstallDataContext() { LaunchAction = action, FileSystem = fileSystem, BundleFolder = bundleFolder });
            // Every stage built from this Context shares the same Model and variable provider, so
            // a value one stage sets is seen by the next.
            Context = new InstallStageContext()
            {
                InstallerModel = Model,
                BurnVariableProvider = Variables,
                PnPDevice = new PnPDevice(new OsExecute()),
                OsSystem = new OsSystem(),
            };
        }

        public Engine Engine { get; }

        public BurnVariableProviderIcps Variables { get; }

        public InstallerModel Model { get; }

        public InstallStageContext Context { get; }
    }
}
