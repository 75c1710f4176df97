// Stand-in for the maker's IDK: what CoreBA hands to each step of a BA's initialization.
namespace IDK.Core.Context
{
    using System.IO.Abstractions;
    using CommonUtils.OsSystem;
    using CommonUtils.OsSystem.PnP;
    using IDK.Core.BurnVariables;
    using IDK.Core.Shared.Core.Models;
    using WixToolset.BootstrapperApplicationApi;

    public class CoreBAContext
    {
        public IFileSystem FileSystem { get; set; }

        /// <summary>The BA's own variable provider; CoreBA makes a plain one where the BA sets none.</summary>
        public BurnVariableProvider BurnVariableProvider { get; set; }
    }

    public class InstallDataContext
    {
        public LaunchAction LaunchAction { get; set; }

        public IFileSystem FileSystem { get; set; }

        /// <summary>The folder of the BA and its data: setup.xml and the localization file.</summary>
        public string BundleFolder { get; set; }
    }

    public class InstallStageContext
    {
        public InstallerModel InstallerModel { get; set; }

        public BurnVariableProvider BurnVariableProvider { get; set; }

        public IPnPDevice PnPDevice { get; set; }

        public IOsSystem OsSystem { get; set; }
    }
}
