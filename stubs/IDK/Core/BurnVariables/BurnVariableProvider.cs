// Stand-in for the maker's IDK: Burn's built-in variables, read through the engine.
namespace IDK.Core.BurnVariables
{
    using System;
    using IDK.Core.BurnVariables.Context;
    using WixToolset.BootstrapperApplicationApi;

    public class BurnVariableProvider
    {
        protected IEngine _engine;

        public BurnVariableProvider(BurnVariableProviderContext burnVariableProviderContext)
        {
            _engine = burnVariableProviderContext.Engine;
        }

        public Display WixBundleUILevel => (Display)_engine.GetVariableNumeric(nameof(WixBundleUILevel));

        public Version WixBundleVersion => Version.Parse(_engine.GetVariableVersion(nameof(WixBundleVersion)));

        public string WixBundleSourceProcessPath => _engine.GetVariableString(nameof(WixBundleSourceProcessPath));
    }
}

namespace IDK.Core.BurnVariables.Context
{
    using System.IO.Abstractions;
    using WixToolset.BootstrapperApplicationApi;

    public class BurnVariableProviderContext
    {
        public IEngine Engine { get; set; }

        public IFileSystem FileSystem { get; set; }

        public IBootstrapperCommand BootstrapperCommand { get; set; }
    }
}
