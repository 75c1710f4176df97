// Stand-in for the maker's IDK: the model a BA and its stages share.
namespace IDK.Core.Shared.Core.Models
{
    using System.IO;
    using IDK.Core.Context;
    using IDK.Core.LocalizationProviders;
    using IDK.Core.ReturnCodes;
    using IDK.MVVM.Model.Data;
    using WixToolset.BootstrapperApplicationApi;

    public class InstallerModel
    {
        public const string BUNDLE_DATA_FILE = "setup.xml";
        public const string LOCALIZATION_FILE = "en-US.wxl";

        public InstallerModel(InstallDataContext installDataContext)
        {
            LaunchAction = installDataContext.LaunchAction;
            Bundle = Bundle.Load(installDataContext.FileSystem, Path.Combine(installDataContext.BundleFolder, BUNDLE_DATA_FILE));
            LocalizationProvider = new LocalizationProvider(installDataContext.FileSystem, Path.Combine(installDataContext.BundleFolder, LOCALIZATION_FILE));
        }

        public LaunchAction LaunchAction { get; }

        /// <summary>The code the BA quits with.</summary>
        public BAReturnCode ReturnCode { get; set; }

        public LocalizationProvider LocalizationProvider { get; }

        public Bundle Bundle { get; }
    }
}
