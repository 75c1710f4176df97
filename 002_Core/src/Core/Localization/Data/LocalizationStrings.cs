/*
 * Holds the keys for user-facing texts: errors for an unsupported Windows version, CPU
 * architecture or machine, and messages about finding, uninstalling or failing to uninstall older
 * packages and about continuing, aborting or resuming installation.
 */
namespace CommonIcpsKillerBa.Core.Localization.Data
{
  /// <summary>
  /// Each constant's value is its own identifier through nameof, so key text and name cannot
  /// differ. Renaming a constant also changes its key, so any text stored under the old key would
  /// no longer be found. Each error comes as three keys: the message, the list of supported values,
  /// and a _Title, as with IDS_Error_Unsupported_Windows_Version,
  /// IDS_Error_Supported_Windows_Versions and IDS_Error_Unsupported_Windows_Version_Title.
  /// </summary>
  public static class LocalizationStrings
  {
    public const string IDS_Error_Unsupported_Windows_Version = nameof(IDS_Error_Unsupported_Windows_Version);
    public const string IDS_Error_Supported_Windows_Versions = nameof(IDS_Error_Supported_Windows_Versions);
    public const string IDS_Error_Unsupported_Windows_Version_Title = nameof(IDS_Error_Unsupported_Windows_Version_Title);
    public const string IDS_Error_Unsupported_Cpu_Architecture = nameof(IDS_Error_Unsupported_Cpu_Architecture);
    public const string IDS_Error_Supported_Cpu_Architectures = nameof(IDS_Error_Supported_Cpu_Architectures);
    public const string IDS_Error_Unsupported_Cpu_Architecture_Title = nameof(IDS_Error_Unsupported_Cpu_Architecture_Title);
    public const string IDS_Error_Ineligible_Machine = nameof(IDS_Error_Ineligible_Machine);
    public const string IDS_Error_Eligible_Machines = nameof(IDS_Error_Eligible_Machines);
    public const string IDS_Error_Ineligible_Machine_Title = nameof(IDS_Error_Ineligible_Machine_Title);
    public const string IDS_Msg_Found_Old_Packages = nameof(IDS_Msg_Found_Old_Packages);
    public const string IDS_Msg_Press_Ok_To_Uninstall = nameof(IDS_Msg_Press_Ok_To_Uninstall);
    public const string IDS_Msg_Installation_Will_Start_After_Uninstall = nameof(IDS_Msg_Installation_Will_Start_After_Uninstall);
    public const string IDS_Msg_Installation_Will_Resume_After_Reboot = nameof(IDS_Msg_Installation_Will_Resume_After_Reboot);
    public const string IDS_Msg_Found_Old_Packages_Title = nameof(IDS_Msg_Found_Old_Packages_Title);
    public const string IDS_Msg_Aborted_Installation = nameof(IDS_Msg_Aborted_Installation);
    public const string IDS_Msg_Aborted_Installation_Title = nameof(IDS_Msg_Aborted_Installation_Title);
    /// <summary>
    /// The unsuccessful-uninstall message and the abort notice share
    /// IDS_Msg_Failed_Uninstallation_Title, whose name does not follow theirs.
    /// </summary>
    public const string IDS_Msg_Unsuccessful_Uninstallation = nameof(IDS_Msg_Unsuccessful_Uninstallation);
    public const string IDS_Msg_Installation_Will_Abort = nameof(IDS_Msg_Installation_Will_Abort);
    public const string IDS_Msg_Failed_Uninstallation_Title = nameof(IDS_Msg_Failed_Uninstallation_Title);
    public const string IDS_Msg_Old_ICPS_Versions_Uninstalled = nameof(IDS_Msg_Old_ICPS_Versions_Uninstalled);
    public const string IDS_Msg_Confirm_Installation_Continuation = nameof(IDS_Msg_Confirm_Installation_Continuation);
    public const string IDS_Msg_Confirm_Installation_Continuation_Title = nameof(IDS_Msg_Confirm_Installation_Continuation_Title);
    /// <summary>
    /// The search-failure message has no title of its own; it pairs with the generic
    /// IDS_Msg_Installation_Error_Title.
    /// </summary>
    public const string IDS_Msg_Failed_Searching_Previous_Installations = nameof(IDS_Msg_Failed_Searching_Previous_Installations);
    public const string IDS_Msg_Installation_Error_Title = nameof(IDS_Msg_Installation_Error_Title);
    public const string IDS_Msg_ICPS_Already_Installed = nameof(IDS_Msg_ICPS_Already_Installed);
    public const string IDS_Msg_ICPS_Already_Installed_Title = nameof(IDS_Msg_ICPS_Already_Installed_Title);
  }
}
