/*
 * Opens a local IPC remoting endpoint so other processes can query this one. StartListening builds
 * a named IPC port, opens it to the world (Everyone) group, registers the channel and then
 * publishes CommonProgress under "Progressing" and RemoteDownloaderInfo under "Info", which
 * RemoteDownloaderInfoClient reaches through the same port name. Any failure is logged and
 * swallowed, so a caller cannot tell whether the server is listening.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using Downloader.CommonProgressing.RemoteDownloaderInfo;
using log4net;

namespace Downloader.CommonProgressing
{
    public class IpcServer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public static void StartListening(int port)
        {
            log.Info($"Starting listening on port: {port}.");

            try
            {
                // The world SID is translated to its local account name, because authorizedGroup
                // is given as a group name.
                var securityId = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var ntAccount = securityId.Translate(typeof(NTAccount)) as NTAccount;
                var properties = new System.Collections.Hashtable();
                // The port name is "localhost:" followed by the number, e.g. 5000 gives
                // "localhost:5000"; the client builds the same name into its object address.
                properties["portName"] = $"localhost:{port}";
                properties["authorizedGroup"] = ntAccount?.ToString();
                IpcChannel ipcChannel = new IpcChannel(properties, null, null);

                ChannelServices.RegisterChannel(ipcChannel, false);

                //Register well-known service type
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(CommonProgress), "Progressing", WellKnownObjectMode.SingleCall);

                // SingleCall creates a fresh object for every remote call, so these services hold
                // no state of their own and read shared process-wide state instead.
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteDownloaderInfo.RemoteDownloaderInfo), "Info", WellKnownObjectMode.SingleCall);
            }
            catch (Exception exc)
            {
                log.Error("Can't register channel of IpcServer.", exc);
            }
        }
    }
}
