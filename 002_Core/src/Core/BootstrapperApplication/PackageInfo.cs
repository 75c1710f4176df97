/*
 * Record describing an installed package found for removal, with its uninstall commands.
 */
namespace CommonIcpsKillerBa.Core.BootstrapperApplication
{
    public record PackageInfo(string PackageName, string PackageVersion, string UninstallString, string QuietUninstallString);
}
