/*
 * Detects the ICPS install driver by running pnputil /enum-devices in text form for each installer
 * class and scanning its output line by line. The first line is treated as a banner and used to
 * detect the output language. That language selects the localized label that starts instance id
 * lines. Text after the label is trimmed and checked for the ICPS prefix, and the method returns
 * true at the first match. A nonzero exit code, an undetected language, or a language missing from
 * the table throws InvalidOperationException.
 */
using CommonUtils.OsDebugLog;
using CommonUtils.OsSystem.PnP;
using System;
using System.Collections.Generic;

namespace CommonIcpsKillerBa.Core.InstallStages.IcpsPnpUtilExecutor
{
    class IcpsPnPUtilExecutorForWin11_23H2OrEarlier: IcpsPnPUtilExecutor
    {
        private record IcpsPnPUtilEnumKeys
        {
            public readonly string ENUM_INSTANCE_ID;

            public IcpsPnPUtilEnumKeys(string instanceId)
            {
                ENUM_INSTANCE_ID = instanceId;
            }
        }

        private static readonly Dictionary<PnPUtilLanguage, IcpsPnPUtilEnumKeys> PNPUTIL_ENUM_KEYS = new()
        {
            [PnPUtilLanguage.English] = new(instanceId:"Instance ID:"),
            [PnPUtilLanguage.German] = new(instanceId:"Instanz-ID:"),
            [PnPUtilLanguage.Spanish] = new(instanceId:"Id. de instancia:"),
            [PnPUtilLanguage.French] = new(instanceId:"ID d'instance\u00A0:"),
            [PnPUtilLanguage.Italian] = new(instanceId:"ID istanza:"),
            [PnPUtilLanguage.PortugueseBrazilian] = new(instanceId:"ID da Instância:"),
            [PnPUtilLanguage.Japanese] = new(instanceId:"インスタンス ID:"),
            [PnPUtilLanguage.Korean] = new(instanceId:"인스턴스 ID:"),
            [PnPUtilLanguage.Russian] = new(instanceId:"ИД экземпляра:"),
            [PnPUtilLanguage.ChineseSimplified] = new(instanceId:"实例 ID:"),
            [PnPUtilLanguage.ChineseTraditional] = new(instanceId:"執行個體識別碼:")
        };

        public IcpsPnPUtilExecutorForWin11_23H2OrEarlier(IPnPDevice pnpDevice) : base(pnpDevice) { }

        public override bool IsIcpsInstallDriverInstalled()
        {
            var isAnyIcpsDeviceInstalled = false;
            // The same variable receives each RunPnPUtil call's output through ref, so each class
            // iteration parses only its own run's text.
            string output = default;
            
            foreach (var installerClass in INSTALLER_CLASSES)
            {
                try
                {
                    int rc = _pnpDevice.RunPnPUtil($"/enum-devices  /class {installerClass} /connected", ref output);
                    if (rc != 0)
                    {
                        Logger.Instance.Log(LogLevel.ERROR, $"Failed to run pnputil. Error code: {rc}");
                        throw new InvalidOperationException(
                            $"Failed to run pnputil to enumerate SoftwareComponent devices. Error code: {rc}");
                    }

                    // Splitting on newline may fail for readl-life scenarios
                    var lines = output.Split('\n');
                    if (lines.Length == 0)
                    {
                        throw new InvalidOperationException($"pnputil returned 0 lines of output");
                    }

                    var bannerLine = lines[0];
                    // The language is detected again from each run's own banner line, not cached
                    // across classes.
                    var pnputilLanguage = _pnpDevice.DetectPnPUtilLanguage(bannerLine);
                    if (!pnputilLanguage.HasValue)
                    {
                        throw new InvalidOperationException($"Failed to detect language from banner line '{bannerLine}'");
                    }
                    Logger.Instance.Log(LogLevel.INFO, $"Based on banner line: '{bannerLine}' pnputil language has been detected to {pnputilLanguage.Value}");

                    if (!PNPUTIL_ENUM_KEYS.TryGetValue(pnputilLanguage.Value, out var pnputilEnumKeys))
                    {
                        throw new InvalidOperationException(
                            $"BUG: No PnPUtilKeys found for language: {pnputilLanguage.Value}");
                    }

                    // Skip "Microsoft PnP Utility" banner line and start from 1
                    for (int i = 1; i < lines.Length; i++)
                    {
                        // The match is an ordinal, case-sensitive prefix test against the
                        // localized label, so lines with any other label are skipped.
                        if (!lines[i].StartsWith(pnputilEnumKeys.ENUM_INSTANCE_ID, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // Example: the English line "Instance ID:    ROOT\ICPS\0000" loses its
                        // "Instance ID:" label, and trimming WHITESPACE_CHARS leaves
                        // "ROOT\ICPS\0000", which passes the case-sensitive prefix test below.
                        var installInstanceId = lines[i].Substring(pnputilEnumKeys.ENUM_INSTANCE_ID.Length)
                            .Trim(PnPDevice.WHITESPACE_CHARS);
                        if (installInstanceId.StartsWith(ICPS_INSTALL_DRIVER_INSTANCE_ID_PREFIX, StringComparison.Ordinal))
                        {
                            Logger.Instance.Log(LogLevel.INFO, $"ICPS Install Driver is installed: [instanceID={installInstanceId}] ");
                            isAnyIcpsDeviceInstalled = true;
                            // This leaves only the line loop; the check after it also ends the
                            // class loop, so the remaining class is not queried.
                            break;
                        }
                    }
                    if(isAnyIcpsDeviceInstalled)
                    {
                        break;
                    }
                    
                }
                catch (Exception ex)
                {
                    // Every exception from the block above reaches the caller; none is handled
                    // here.
                    throw ex;
                }
            }
            return isAnyIcpsDeviceInstalled;
        }
    }
}
