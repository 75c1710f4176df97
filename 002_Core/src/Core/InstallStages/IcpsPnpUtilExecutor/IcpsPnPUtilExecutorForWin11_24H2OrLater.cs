/*
 * Detects the ICPS install driver through pnputil's XML output, for each installer class in turn.
 * Each run's output is loaded into a fresh XML document wrapper. Device elements directly under
 * the PnpUtil root are then selected, and each device's InstanceId attribute is checked for the
 * ICPS prefix. Because element and attribute names are fixed, no language detection is needed. The
 * method returns true at the first match, and a nonzero exit code or malformed XML throws
 * InvalidOperationException.
 */
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using CommonUtils.OsSystem.PnP;
using System;
using System.Xml;

namespace CommonIcpsKillerBa.Core.InstallStages.IcpsPnpUtilExecutor
{
    class IcpsPnPUtilExecutorForWin11_24H2OrLater : IcpsPnPUtilExecutor
    {
        private const string ENUM_ROOT_ELEMENT_NAME = "PnpUtil";
        private const string ENUM_DEVICE_ELEMENT_NAME = "Device";
        private const string ENUM_DEVICE_ELEMENT_ATTRIBUTE_INSTANCE_ID = "InstanceId";
        /// <summary>
        /// A single provider serves this executor, but a new document wrapper is requested for each
        /// class iteration.
        /// </summary>
        private IXmlDocumentWrapperProvider _xmlDocumentWrapperProvider = new XmlDocumentWrapperProvider();

        public IcpsPnPUtilExecutorForWin11_24H2OrLater(IPnPDevice pnpDevice) : base(pnpDevice) { }

        public override bool IsIcpsInstallDriverInstalled()
        {
            var isAnyIcpsDeviceInstalled = false;
            string output = default;

            foreach (var installerClass in INSTALLER_CLASSES)
            {
                try
                {
                    int rc = _pnpDevice.RunPnPUtil($"/enum-devices /connected /class {installerClass} /format xml", ref output);
                    if (rc != 0)
                    {
                        Logger.Instance.Log(LogLevel.ERROR, $"Failed to run pnputil. Error code: {rc}");
                        throw new InvalidOperationException(
                            $"Failed to run pnputil to enumerate connected devices. Error code: {rc}");
                    }

                    var xmlDocument = _xmlDocumentWrapperProvider.GetXmlDocumentWrapper();
                    try
                    {
                        xmlDocument.LoadFromString(output);
                    }
                    catch (XmlException e)
                    {
                        Logger.Instance.Log(LogLevel.ERROR, $"Failed to parse pnputil Software Component devices enumeration xml output: '{output}'. Exception: {e}");
                        // The original XmlException is kept as the inner exception so its position
                        // details survive.
                        throw new InvalidOperationException($"Software Component devices enumeration XML exception: {e.Message}", e); 
                    }
                    // The path is absolute, so Device elements nested at any other depth are not
                    // seen, and a different root name yields no nodes and a false result.
                    var deviceNodes = xmlDocument.SelectNodes($"/{ENUM_ROOT_ELEMENT_NAME}/{ENUM_DEVICE_ELEMENT_NAME}");
                    foreach (XmlNode deviceNode in deviceNodes)
                    {
                        string installInstanceId = null;
                        // Attribute names are compared exactly and case-sensitively; a device
                        // without an InstanceId attribute is skipped by the null check below.
                        foreach (XmlAttribute attribute in deviceNode.Attributes)
                        {
                            if (attribute.Name == ENUM_DEVICE_ELEMENT_ATTRIBUTE_INSTANCE_ID)
                            {
                                installInstanceId = attribute.Value;
                                break;
                            }
                        }
                        if(installInstanceId != null)
                        {
                            // Unlike the text variant, this check ignores case, so an id such as
                            // "root\icps\0000" also matches.
                            if (installInstanceId.StartsWith(ICPS_INSTALL_DRIVER_INSTANCE_ID_PREFIX,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Instance.Log(LogLevel.INFO, $"ICPS Install Driver is installed: [instanceID={installInstanceId}] ");
                                isAnyIcpsDeviceInstalled = true;
                                break;
                            }
                        }
                        
                    }
                    if(isAnyIcpsDeviceInstalled)
                    {
                        break;
                    }
                    
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return isAnyIcpsDeviceInstalled;
        }
    }
}
