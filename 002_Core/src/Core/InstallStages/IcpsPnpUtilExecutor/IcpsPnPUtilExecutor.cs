/*
 * Selects a strategy for finding the ICPS install driver through pnputil, based on the OS version.
 * Versions below PnPUtilExecutor.WIN11_24H2 get the text-parsing executor, and later versions get
 * the XML-parsing one. Both subclasses share the device classes to enumerate, the instance id
 * prefix and the IPnPDevice that runs pnputil.
 */
using System;
using CommonUtils.OsDebugLog;
using CommonUtils.OsSystem;
using CommonUtils.OsSystem.PnP;

namespace CommonIcpsKillerBa.Core.InstallStages.IcpsPnpUtilExecutor
{
    abstract class IcpsPnPUtilExecutor
    {
        /// <summary>
        /// Classes are queried in this order, and both subclasses stop at the first class that
        /// yields a match.
        /// </summary>
        protected static readonly string[] INSTALLER_CLASSES = { "SoftwareComponent", "ICPS" };
        /// <summary>
        /// The escaped backslashes make the compared prefix ROOT\ICPS\.
        /// </summary>
        protected const string ICPS_INSTALL_DRIVER_INSTANCE_ID_PREFIX = "ROOT\\ICPS\\";
        protected IPnPDevice _pnpDevice;

        public abstract bool IsIcpsInstallDriverInstalled();

        public static IcpsPnPUtilExecutor GetIcpsPnpUtilExecutor(IPnPDevice pnpDevice)
        {
            IOsSystem osSystem = new OsSystem();
            Version _osVersion = osSystem.GetOSVersion();
            IcpsPnPUtilExecutor icpsPnPUtilExecutor;
            if (_osVersion < PnPUtilExecutor.WIN11_24H2)
            {
                icpsPnPUtilExecutor = new IcpsPnPUtilExecutorForWin11_23H2OrEarlier(pnpDevice);
            }
            else
            {
                icpsPnPUtilExecutor = new IcpsPnPUtilExecutorForWin11_24H2OrLater(pnpDevice);
            }
            return icpsPnPUtilExecutor;
        }
        protected IcpsPnPUtilExecutor(IPnPDevice pnpDevice)
        {
            _pnpDevice = pnpDevice;
        }
    }
}
