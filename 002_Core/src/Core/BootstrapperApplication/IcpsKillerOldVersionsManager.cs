/*
 * Finds earlier installations in the machine-wide Uninstall registry entries and runs their
 * uninstall commands elevated. FindInstalledPackage collects every entry whose display name equals
 * a given name exactly. DetectLegacyUwdTorritixInstaller searches the native and WOW6432Node views
 * by substring and stops at the first hit. Both produce PackageInfo records that hold a normal and
 * a quiet uninstall command, and they make up the quiet one when the registry has none. The two
 * uninstall methods work only from such a PackageInfo: they pick one command, split it with
 * ParseUninstallString into executable and arguments, start it through the shell with the runAs
 * verb and return its exit code.
 */
namespace CommonIcpsKillerBa.Core.BootstrapperApplication
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using CommonUtils.OsRegistry;
  using CommonUtils.OsDebugLog;

  internal class IcpsKillerOldVersionsManager
  {
    private const string UNINSTALL_ROOT_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string DISPLAY_NAME_VALUE_NAME = "DisplayName";
    private const string DISPLAY_VERSION_VALUE_NAME = "DisplayVersion";
    private const string UNINSTALL_STRING_VALUE_NAME = "UninstallString";
    private const string QUIET_UNINSTALL_STRING_VALUE_NAME = "QuietUninstallString";

    /// <summary>
    /// Static and shared by every call; FindInstalledPackage opens registry keys through it, while
    /// DetectLegacyUwdTorritixInstaller goes to Microsoft.Win32.Registry directly.
    /// </summary>
    private static IRegistryKeyWrapperProvider _registryKeyWrapperProvider = new RegistryKeyWrapperProvider();

    /// <summary>
    /// Returns -1 only when the Uninstall root cannot be opened, otherwise 0; packageInfos stays
    /// null when nothing matched, so callers must test the out value, not the return code, to learn
    /// whether anything was found.
    /// </summary>
    public static int FindInstalledPackage(string packageName, out PackageInfo[] packageInfos)
    {
      packageInfos = null;

      using (var uninstallRegistryKey = _registryKeyWrapperProvider.OpenLocalMachineSubKey(UNINSTALL_ROOT_KEY))
      {
        if (uninstallRegistryKey == null)
        {
          Logger.Instance.Log(LogLevel.Error, $@"Failed to open registry key 'HKLM\{UNINSTALL_ROOT_KEY}'");
          return -1;
        }

        // Each subkey is one uninstall entry; a subkey that fails to open is skipped rather than
        // treated as an error.
        var subkeys = uninstallRegistryKey.GetSubKeyNames();

        IList<PackageInfo> infos = new List<PackageInfo>();

        foreach (var subkeyName in subkeys)
        {
          using (var subkeyRegistryKey = uninstallRegistryKey.OpenSubKey(subkeyName))
          {
            if (subkeyRegistryKey == null)
            {
              Logger.Instance.Log(LogLevel.Debug, $@"Failed to open registry key 'HKLM\{UNINSTALL_ROOT_KEY}\{subkeyName}', skipping");
              continue;
            }

            var displayNameStr = subkeyRegistryKey.GetValue(DISPLAY_NAME_VALUE_NAME)?.ToString();
            // The display name must equal packageName as a whole, ignoring case only; a longer
            // name containing it does not match, and an entry without DisplayName yields null and
            // is skipped.
            if (false == packageName.Equals(displayNameStr, StringComparison.OrdinalIgnoreCase))
            {
              continue;
            }

            var displayVersionStr = subkeyRegistryKey.GetValue(DISPLAY_VERSION_VALUE_NAME)?.ToString();
            // Entries lacking a version or an uninstall command are dropped, so every returned
            // PackageInfo has both.
            if (string.IsNullOrEmpty(displayVersionStr))
            {
              continue;
            }

            var uninstallCommand = subkeyRegistryKey.GetValue(UNINSTALL_STRING_VALUE_NAME)?.ToString();
            if (string.IsNullOrEmpty(uninstallCommand))
            {
              continue;
            }

            var quietUninstallCommand = subkeyRegistryKey.GetValue(QUIET_UNINSTALL_STRING_VALUE_NAME)?.ToString();
            if (string.IsNullOrEmpty(quietUninstallCommand))
            {
              quietUninstallCommand = uninstallCommand + " /q";
            }

            var info = new PackageInfo(displayNameStr, displayVersionStr, uninstallCommand, quietUninstallCommand);
            Logger.Instance.Log(LogLevel.Debug, $"Found old package {info}");

            infos.Add(info);
          }
        }

        // Leaving packageInfos null instead of an empty array makes a null check the sign that
        // nothing was found.
        if (infos.Count > 0)
        {
          packageInfos = infos.ToArray();
        }
      }

      return 0;
    }

    /// <summary>
    /// Command is the executable path with its quotes removed; Arguments is the remaining text, or
    /// null.
    /// </summary>
    private record ParsedUninstallStringInfo(string Command, string Arguments);

    private static ParsedUninstallStringInfo ParseUninstallString(string uninstallString)
    {
      if (string.IsNullOrWhiteSpace(uninstallString))
      {
        return null;
      }

      // Trimming first keeps a leading blank from producing an empty command, and keeps trailing
      // blanks from being read as a separator.
      uninstallString = uninstallString.Trim();

      var command = new System.Text.StringBuilder();

      var quoted = false;
      for (int i = 0; i < uninstallString.Length; i++)
      {
        var ch = uninstallString[i];

        if (ch == '"')
        {
          quoted = !quoted;
          continue;
        }

        if ((ch == ' ' || ch == '\t') && false == quoted)
        {
          string cmd = command.ToString();
          // The text after the separator is kept raw apart from leading blanks, so quotes inside
          // the arguments reach the launched program unchanged.
          string args = uninstallString.Substring(i + 1).TrimStart();
          if (string.IsNullOrWhiteSpace(args))
          {
            args = null;
          }

          return new ParsedUninstallStringInfo(cmd, args);
        }

        command.Append(ch);
      }

      // Reached only when no unquoted separator was found, so this catches a quote opened in the
      // command and never closed, such as "C:\a b.exe with no closing quote.
      if (quoted)
      {
        Logger.Instance.Log(LogLevel.Warning, $"Unbalanced quotes in uninstallString '{uninstallString}'");
        return null;
      }

      return new ParsedUninstallStringInfo(command.ToString(), null);
    }

    /// <summary>
    /// Returns the process exit code, or -1 for a null package, an unparsable command or any
    /// exception while starting or waiting. It waits without a time limit, so a hung uninstaller
    /// blocks the caller.
    /// </summary>
    public static int UninstallPackage(PackageInfo packageInfo, bool interactiveMode)
    {
      if (packageInfo is null)
      {
        return -1;
      }

      // Interactive mode uses the registered UninstallString as is; otherwise the quiet form is
      // used, which may be the synthesized /q variant.
      var uninstallString = interactiveMode ? packageInfo.UninstallString : packageInfo.QuietUninstallString;

      var parsedString = ParseUninstallString(uninstallString);
      Logger.Instance.Log(LogLevel.Debug, $"Parsed uninstallString '{uninstallString}' to '{parsedString?.ToString() ?? "<null>"}'");

      if (parsedString is null)
      {
        Logger.Instance.Log(LogLevel.Error, $"Failed to parse uninstallString '{uninstallString}'");
        return -1;
      }

      try
      {
        using (var process = new System.Diagnostics.Process())
        {
          process.StartInfo.FileName = parsedString.Command;
          process.StartInfo.Arguments = parsedString.Arguments;
          // The runAs verb requests elevation and works only through shell execution, hence
          // UseShellExecute; if the elevation prompt is declined, Start throws and the catch below
          // returns -1.
          process.StartInfo.UseShellExecute = true;
          process.StartInfo.Verb = "runAs";
          process.StartInfo.CreateNoWindow = true;

          process.Start();

          process.WaitForExit();

          return process.ExitCode;
        }
      }
      catch (Exception exc)
      {
        Logger.Instance.Log(LogLevel.Error, $"Thrown exception while trying to run uninstall command: {exc}");
        return -1;
      }
    }

    /// <summary>
    /// Returns 0 whether or not a package was found; only legacyUwdPackageInfo carries the result
    /// and stays null when nothing qualifies. The first matching entry wins, and the native view is
    /// searched before WOW6432Node.
    /// </summary>
    public static int DetectLegacyUwdTorritixInstaller(out PackageInfo legacyUwdPackageInfo)
    {
      legacyUwdPackageInfo = null;
      
      // Product names to search for (case-insensitive substring match)
      var productNames = new[]
      {
        "Intel® Connectivity Performance Suite Drivers",
        "Intel(R) Connectivity Performance Suite Drivers", 
        "Intel Connectivity Performance Suite Drivers"
      };

      Logger.Instance.Log(LogLevel.Debug, "Searching for legacy UWD Torritix installer in registry...");

      // Check both 64-bit and 32-bit registry paths
      var uninstallPaths = new[]
      {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
      };

      foreach (var uninstallPath in uninstallPaths)
      {
        Logger.Instance.Log(LogLevel.Debug, $"Checking registry path: HKLM\\{uninstallPath}");
        
        using (var uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstallPath))
        {
          if (uninstallKey == null)
          {
            Logger.Instance.Log(LogLevel.Debug, $"Registry path not found: {uninstallPath}");
            continue;
          }

          var subKeyNames = uninstallKey.GetSubKeyNames();
          
          foreach (var subKeyName in subKeyNames)
          {
            using (var subKey = uninstallKey.OpenSubKey(subKeyName))
            {
              if (subKey == null) continue;

              var displayName = subKey.GetValue(DISPLAY_NAME_VALUE_NAME) as string;
              if (string.IsNullOrEmpty(displayName)) continue;

              // Log all Intel Connectivity products found
              if (displayName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 && 
                  displayName.IndexOf("Connectivity", StringComparison.OrdinalIgnoreCase) >= 0)
              {
                Logger.Instance.Log(LogLevel.Debug, $"Found Intel Connectivity product: '{displayName}' [{subKeyName}]");
              }

              // Check if this matches our target product
              bool isTargetProduct = false;
              // Case-insensitive substring match against the three spellings, so a display name
              // with extra text, such as a version suffix, still counts.
              foreach (var productName in productNames)
              {
                if (!string.IsNullOrEmpty(displayName) && 
                    displayName.IndexOf(productName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                  isTargetProduct = true;
                  break;
                }
              }

              if (isTargetProduct)
              {
                var uninstallCommand = subKey.GetValue(UNINSTALL_STRING_VALUE_NAME) as string;
                var versionString = subKey.GetValue(DISPLAY_VERSION_VALUE_NAME) as string;
                
                // A matching entry without UninstallString is passed over and the search continues
                // with later entries.
                if (!string.IsNullOrEmpty(uninstallCommand))
                {
                  Logger.Instance.Log(LogLevel.Info, $"Found legacy UWD Torritix installer: {displayName}");
                  Logger.Instance.Log(LogLevel.Debug, $"Product Code/Key: {subKeyName}");
                  Logger.Instance.Log(LogLevel.Debug, $"Version: {versionString}");
                  Logger.Instance.Log(LogLevel.Debug, $"Uninstall command: {uninstallCommand}");

                  // Generate quiet uninstall command if not provided
                  var quietUninstallCommand = subKey.GetValue(QUIET_UNINSTALL_STRING_VALUE_NAME) as string;
                  if (string.IsNullOrEmpty(quietUninstallCommand))
                  {
                    // Commands naming this particular setup program get its own switches, each
                    // appended only when the text is not already present, so running this on an
                    // already complete command leaves it unchanged.
                    if (uninstallCommand.IndexOf("IntelConnectivityTorritix", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                      // Add uninstall and silent flags
                      quietUninstallCommand = uninstallCommand;
                      if (quietUninstallCommand.IndexOf("/x", StringComparison.OrdinalIgnoreCase) < 0)
                        quietUninstallCommand = System.Text.RegularExpressions.Regex.Replace(quietUninstallCommand, @"\.exe""?", "$0 /x");
                      if (quietUninstallCommand.IndexOf("/s", StringComparison.OrdinalIgnoreCase) < 0)
                        quietUninstallCommand += " /s";
                      if (quietUninstallCommand.IndexOf("/v\"", StringComparison.OrdinalIgnoreCase) < 0 &&
                          quietUninstallCommand.IndexOf("/qn", StringComparison.OrdinalIgnoreCase) < 0)
                        quietUninstallCommand += " /v\"/qn\"";
                    }
                    else
                    {
                      // Generic silent uninstall approach
                      quietUninstallCommand = uninstallCommand + " /quiet /norestart";
                    }
                  }

                  // A missing DisplayVersion is recorded as "Unknown" instead of excluding the
                  // entry, unlike FindInstalledPackage.
                  legacyUwdPackageInfo = new PackageInfo(displayName, versionString ?? "Unknown", uninstallCommand, quietUninstallCommand);
                  
                  Logger.Instance.Log(LogLevel.Debug, $"Legacy UWD package info: {legacyUwdPackageInfo}");
                  return 0; // Found and extracted info
                }
              }
            }
          }
        }
      }

      Logger.Instance.Log(LogLevel.Trace, "No legacy UWD Torritix installer detected");
      return 0; // Not found, but not an error
    }

    /// <summary>
    /// A null package means nothing was detected and returns 0 as success. Otherwise returns the
    /// raw exit code, so 3010 and 1641 come back nonzero although they are logged as success; -1
    /// covers parse failure, timeout and exceptions.
    /// </summary>
    public static int UninstallLegacyUwdTorritixInstaller(PackageInfo legacyUwdPackageInfo, bool interactiveMode)
    {
      if (legacyUwdPackageInfo == null)
      {
        Logger.Instance.Log(LogLevel.Debug, "No legacy UWD package to uninstall");
        return 0;
      }

      Logger.Instance.Log(LogLevel.Info, $"Uninstalling legacy UWD Torritix installer: {legacyUwdPackageInfo.PackageName} ({legacyUwdPackageInfo.PackageVersion})");

      var uninstallString = interactiveMode ? legacyUwdPackageInfo.UninstallString : legacyUwdPackageInfo.QuietUninstallString;

      var parsedString = ParseUninstallString(uninstallString);
      Logger.Instance.Log(LogLevel.Debug, $"Parsed uninstallString '{uninstallString}' to '{parsedString?.ToString() ?? "<null>"}')");

      if (parsedString == null)
      {
        Logger.Instance.Log(LogLevel.Error, $"Failed to parse uninstallString '{uninstallString}'");
        return -1;
      }

      try
      {
        using (var process = new System.Diagnostics.Process())
        {
          process.StartInfo.FileName = parsedString.Command;
          process.StartInfo.Arguments = parsedString.Arguments;
          process.StartInfo.UseShellExecute = true;
          process.StartInfo.Verb = "runAs";
          process.StartInfo.CreateNoWindow = true;

          Logger.Instance.Log(LogLevel.Debug, $"Starting uninstall process: '{process.StartInfo.FileName}' {process.StartInfo.Arguments}");
          
          process.Start();
          
          // Add timeout to prevent hanging (10 minutes max)
          var completed = process.WaitForExit(600000); // 10 minutes
          
          if (!completed)
          {
            Logger.Instance.Log(LogLevel.Warning, "Legacy UWD uninstall process timed out after 10 minutes");
            // After the kill the exit code is never read and -1 is returned; a failure to kill is
            // ignored.
            try { process.Kill(); } catch { } // Best effort kill
            return -1;
          }

          var exitCode = process.ExitCode;
          
          // MSI uninstall success exit codes
          if (exitCode == 0 || exitCode == 3010 || exitCode == 1641)
          {
            Logger.Instance.Log(LogLevel.Info, $"Legacy UWD Torritix installer uninstalled successfully. Exit code: {exitCode}");
            
            if (exitCode == 3010)
            {
              Logger.Instance.Log(LogLevel.Info, "Reboot required after legacy uninstall (exit code 3010)");
            }
            else if (exitCode == 1641)
            {
              Logger.Instance.Log(LogLevel.Info, "Reboot initiated after legacy uninstall (exit code 1641)");
            }
          }
          else
          {
            Logger.Instance.Log(LogLevel.Warning, $"Legacy UWD uninstall completed with exit code: {exitCode}");
          }

          // Brief pause after the uninstall
          System.Threading.Thread.Sleep(2000);

          return exitCode;
        }
      }
      catch (Exception exc)
      {
        Logger.Instance.Log(LogLevel.Error, $"Thrown exception while trying to uninstall legacy UWD: {exc}");
        return -1;
      }
    }
  }
}
