/*
 * Client side of the Info service: it connects to another running instance over IPC and reads its
 * state. Connect registers a channel named "DownloaderInfo" and creates a proxy for the remote
 * object. Each getter checks that both exist, forwards one call, and on failure logs it and clears
 * the channel field. After a failure, every later call throws ApplicationException until Connect
 * runs again. Disconnect unregisters the channel even when the field has been cleared.
 */
using Common.Objects;
using log4net;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Downloader.CommonProgressing.RemoteDownloaderInfo
{
    internal class RemoteDownloaderInfoClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Doubles as the connected flag: the getters treat null here as no connection, and every
        /// failed remote call sets it to null.
        /// </summary>
        private IChannel channel;

        /// <summary>
        /// Proxy returned by Activator.GetObject; it is null until a Connect gets that far.
        /// </summary>
        private IRemoteDownloaderInfo remoteDownloader;
        public void Connect(int port)
        {
            var properties = new Hashtable();
            // The fixed name is what Disconnect looks up when the field has already been cleared.
            properties["name"] = "DownloaderInfo";
            // The field is assigned before registration, so it stays non-null even when
            // RegisterChannel throws.
            this.channel = new IpcChannel(properties, null, null);
            // Must match the port name and the "Info" URI that IpcServer registers, e.g. port 5000
            // targets the Info object on port name "localhost:5000".
            string objectUrl = $"ipc://localhost:{port}/Info";
            try
            {
                ChannelServices.RegisterChannel(this.channel, false);

                // GetObject only builds a proxy and does not contact the server, so a missing or
                // wrong port goes unnoticed here and shows up as an exception on the first getter
                // call.
                this.remoteDownloader = (IRemoteDownloaderInfo)Activator.GetObject(typeof(IRemoteDownloaderInfo), objectUrl);
                log.Info("Remoting object successfully created.");
            }
            catch (Exception exc)
            {
                // The error is only logged; on a first Connect the proxy stays null, so every
                // getter then throws ApplicationException.
                log.Error("Error during establishing connect or creating remote object.", exc);
            }
        }

        public bool IsQuiteMode()
        {
            // This check sits outside the try, so a missing connection throws to the caller
            // instead of being turned into false below.
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.IsQuiteMode();
            }
            catch (Exception ex)
            {
                // Unlike the other getters, a failed call is reported as false rather than
                // rethrown, so false means either not quiet or unreachable.
                log.Error("Can't get mode of remote Downloader. Possibly Downloader is not running.", ex);
                // Clearing the field marks the connection as lost; the channel itself stays
                // registered until Disconnect.
                this.channel = null;
                return false;
            }
        }

        public int GetProcessId()
        {
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetProcessId();
            }
            catch (Exception ex)
            {
                log.Error("Can't get PID of remote Downloader. Possibly Downloader is not running.", ex);
                this.channel = null;
                // The original remoting exception is rethrown with its stack after the channel is
                // cleared, so the caller sees the real cause once and ApplicationException on
                // later calls; every getter below follows the same pattern.
                throw;
            }
        }

        public int GetProgressValue()
        {
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetProgressValue();
            }
            catch (Exception ex)
            {
                log.Error("Can't get progress from remote Downloader. Possibly Downloader is not running.", ex);
                this.channel = null;
                throw;
            }
        }

        public ProgressStatus GetProgressStatus()
        {
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetProgressStatus();
            }
            catch (Exception ex)
            {
                log.Error("Can't get status from remote Downloader. Possibly Downloader is not running.", ex);
                this.channel = null;
                throw;
            }
        }

        public string GetStatusText()
        {
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetStatusText();
            }
            catch (Exception ex)
            {
                log.Error("Can't get status text from remote Downloader. Possibly Downloader is not running.", ex);
                this.channel = null;
                throw;
            }
        }

        public string GetDownloadSpeedText()
        {
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetDownloadSpeedText();
            }
            catch (Exception ex)
            {
                log.Error("Can't get download speed from remote Downloader. Possibly Downloader is not running.", ex);
                this.channel = null;
                throw;
            }
        }

        public string GetTimeRemainingText()
        {
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetTimeRemainingText();
            }
            catch (Exception ex)
            {
                log.Error("Can't get time remaining from remote Downloader. Possibly Downloader is not running.", ex);
                this.channel = null;
                throw;
            }
        }

        public ApplicationData GetApplicationData()
        {
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetApplicationData();
            }
            catch (Exception ex)
            {
                log.Error("Can't get application Data from remote Downloader. Possibly Downloader is not running.", ex);
                this.channel = null;
                throw;
            }
        }

        public PlayStoreData GetPlaystoreData()
        {
            if (!IsConnectionToRemoteDownloaderEstablished())
            {
                throw new ApplicationException("Connection to Remote Downloader is not established.");
            }

            try
            {
                return remoteDownloader.GetPlaystoreData();
            }
            catch (Exception ex)
            {
                log.Error("Can't get Playstore Data from remote Downloader. Possibly Downloader is not running.", ex);
                this.channel = null;
                throw;
            }
        }

        public void Disconnect()
        {
            try
            {
                // A failed call clears the field, but the channel stays registered under its name.
                IChannel registered = this.channel ?? ChannelServices.GetChannel("DownloaderInfo");
                // Null when neither the field nor a registered channel of that name exists, e.g.
                // Disconnect without a prior Connect; then nothing is done.
                if (registered != null)
                {
                    // Unregistering frees the name, so a later Connect can register
                    // "DownloaderInfo" again; the fields are left as they are.
                    ChannelServices.UnregisterChannel(registered);
                    log.Info("Disconnected from IPC channel.");
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged as warnings, so Disconnect never throws.
                log.Warn("Failed to unregister IPC channel.", ex);
            }
        }

        /// <summary>
        /// Both fields must be set, the channel for a live connection and the proxy for the remote
        /// object; if either is missing, it logs an error and returns false.
        /// </summary>
        private bool IsConnectionToRemoteDownloaderEstablished()
        {
            if (this.channel == null)
            {
                log.Error("Channel is not opened.");
                return false;
            }
            if (this.remoteDownloader == null)
            {
                log.Error("Remote Downloader is not connected.");
                return false;
            }
            return true;
        }

    }
}
