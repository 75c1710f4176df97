/*
 * Entry point: creates the ConnectivityBA bootstrapper application and passes it to the WiX
 * managed runtime to run.
 */
using CommonIcpsKillerBa.Core.BootstrapperApplication;
using WixToolset.BootstrapperApplicationApi;

namespace CommonIcpsKillerBa
{
    internal class Program
    {
        private static void Main()
        {
            var application = new ConnectivityBA();
            ManagedBootstrapperApplication.Run(application);
        }
    }
}
