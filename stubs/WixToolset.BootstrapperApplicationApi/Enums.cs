// Stand-in for the WiX BA API: the values that Burn and a BA exchange.
namespace WixToolset.BootstrapperApplicationApi
{
    /// <summary>What the bundle was started to do.</summary>
    public enum LaunchAction
    {
        Unknown,
        Uninstall,
        Cache,
        Install,
    }

    /// <summary>How much UI the bundle shows (the built-in variable WixBundleUILevel).</summary>
    public enum Display
    {
        Unknown,
        None,
        Passive,
        Full,
    }

    /// <summary>The state a package is planned to reach.</summary>
    public enum RequestState
    {
        None,
        Absent,
        Cache,
        Present,
    }
}
