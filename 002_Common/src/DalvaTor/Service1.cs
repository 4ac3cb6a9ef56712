using Mono.Options;
using murrayju.ProcessExtensions;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Serialization;
using log4net;
using log4net.Config;

[assembly: XmlConfigurator]

namespace DalvaTor
{
     /// <summary>
     /// Windows service that relaunches the downloader after it exits and handles custom commands
     /// 128 (close it) and 129 (run the configured silent-mode action).
     /// </summary>
     public class Service1 : ServiceBase
    {
         private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

         public Service1()
        {
            InitializeComponent();
        }

        private ManagementEventWatcher watcher;
        /// <summary>
        /// Bare file name until OnStart joins it with the service account's temp directory.
        /// </summary>
        private string configFile = "ResumeService.dat";
        /// <summary>
        /// Set only on shutdown so the restart delay in Watcher_EventArrived ends early and no
        /// relaunch follows.
        /// </summary>
        private ManualResetEvent mre = new ManualResetEvent(false);
        private DownloaderConfig downloaderConfig;
        /// <summary>
        /// Zero means no running downloader was found at start, so CloseDownloader falls back to
        /// killing by process name.
        /// </summary>
        private int downloaderProcessId;
        private bool isShutdown = false;
        /// <summary>
        /// Latches after the first deletion event so only one relaunch is scheduled per service
        /// run.
        /// </summary>
        private bool isCloseDetection = false; 
        private System.ComponentModel.IContainer components;

        protected override void OnStart(string[] args)
        {
            log.Info("Starting ResumeService.");

            // Must run before the read or write below; both use this full path.
            configFile = Path.Combine(Path.GetTempPath(), configFile);

            try
            {
                // Start arguments win and are saved, so a later start with no arguments can reuse
                // the same settings from disk.
                if (args.Length > 0)
                {
                    downloaderConfig = ParseConfig(args);
                    WriteConfigFile(downloaderConfig, configFile);
                }
                else
                {
                    downloaderConfig = ReadConfigFile(configFile);
                }

                if (downloaderConfig == null)
                {
                    log.Error("Configuration is null. Stopping service.");
                    // Stop only requests a stop, so the code below still runs, which is why every
                    // later access uses ?. on the config.
                    this.Stop();
                }

                log4net.GlobalContext.Properties["emulatorId"] = downloaderConfig?.Hwid;
                log4net.GlobalContext.Properties["installationId"] = downloaderConfig?.InstId;
                log4net.GlobalContext.Properties["version"] = this.GetVersion();
                log4net.GlobalContext.Properties["platform"] = "Windows";
                log4net.GlobalContext.Properties["apkPackageName"] = downloaderConfig?.ApkPackageName;
                // Logged as "playstore" or an empty string, the same token passed to the
                // communicator.
                log4net.GlobalContext.Properties["launchPlaystore"] = (downloaderConfig?.LaunchPlayStore ?? false) ? "playstore" : "";

                if (!string.IsNullOrEmpty(downloaderConfig?.DownloaderFile))
                {
                    var downloaderProcessName = System.IO.Path.GetFileNameWithoutExtension(downloaderConfig?.DownloaderFile);
                    var downloaderExeName = System.IO.Path.GetFileName(downloaderConfig?.DownloaderFile);

                    // Process names exclude the extension, while the WMI query below matches Name,
                    // which includes it.
                    Process[] downloaderProcess = Process.GetProcessesByName(downloaderProcessName);
                    if (downloaderProcess.Length == 0)
                    {
                        log.Info("Downloader not found in processes. Starting Downloader.");
                        StartDownloader(downloaderConfig);
                    }
                    else
                    {
                        downloaderProcessId = downloaderProcess[0].Id;
                        // The watcher is started only when a downloader is already running;
                        // otherwise StartDownloader launches one and stops the service.
                        this.StartWatcher(watcher, downloaderExeName);
                    }
                }
                else
                {
                    log.Error("Downloader file path argument (DownloaderFile) is null. Stopping service.");
                    this.Stop();
                }
            }
            catch (Exception ex)
            {
                log.Error("Service start failed.", ex);
                this.Stop();
            }
        }

        private string GetVersion()
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location)?.ProductVersion;
            }
            catch (Exception ex)
            {
                log.Error("Fail to getting product version.", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// The parameter is always null at the call site; the created watcher is stored in the
        /// field so OnStop and the event handler can stop it.
        /// </summary>
        private bool StartWatcher(ManagementEventWatcher watcher, string downloaderExe)
        {
            try
            {
                log.Info("Starting of Downloader process watcher.");

                // WITHIN 5 makes WMI poll every 5 seconds, so an exit may be reported up to about
                // 5 seconds late.
                string pollingInterval = "5";
            
                // Backslashes and single quotes are escaped so the file name stays inside the WQL
                // string literal.
                string condition = "SELECT *  FROM __InstanceOperationEvent WITHIN  " + pollingInterval
                    + " WHERE TargetInstance ISA 'Win32_Process'    AND TargetInstance.Name = '" +
                    downloaderExe.Replace("\\", "\\\\").Replace("'", "\\'") + "'";

                watcher = new ManagementEventWatcher(@"\\.\root\CIMV2", condition);
                this.watcher = watcher;
                watcher.EventArrived += new EventArrivedEventHandler(Watcher_EventArrived);
                watcher.Start();
                log.Info("Downloader watcher started.");
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Starting of Downloader watcher failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Custom commands must be in the range 128 to 255; any value, even one not handled, stops
        /// the service afterwards.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);

            if (command == 128)
            {
                CloseDownloader();
            }
            else if (command == 129)
            {
                DoAction(downloaderConfig);
            }

            this.Stop();
        }

        protected override void OnShutdown()
        {
            // Set before Stop so a pending relaunch wait returns at once and is skipped.
            isShutdown = true;
            mre.Set();
            log.Info("Shutdown of Resume Service detected.");
            base.OnShutdown();
            this.Stop();
        }

        private void CloseDownloader()
        {
            log.Info("Starting of closing Downloader's process.");
            var downloaderProcessName = Path.GetFileNameWithoutExtension(downloaderConfig?.DownloaderFile);

            if (downloaderProcessId == 0)
            {
                if (!string.IsNullOrEmpty(downloaderProcessName))
                {
                    foreach (var p in Process.GetProcessesByName(downloaderProcessName))
                    {
                        try
                        {
                            p.Kill();
                        }
                        catch (Exception e)
                        {
                            log.Error(string.Format("Close Downloader process '{0}' is failed.", downloaderProcessName), e);
                        }
                    }
                }
            }
            else
            {
                try
                {
                    Process downloaderProcess = Process.GetProcessById(downloaderProcessId);
                    downloaderProcess.Kill();
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Close Downloader process ID={0} failed.", downloaderProcessId), ex);
                }
            }
        }

        /// <summary>
        /// Throws for a null config; the caller does not catch it.
        /// </summary>
        private void DoAction(DownloaderConfig config)
        {
            if (config == null)
            {
                throw new NullReferenceException("DownloaderConfig object is null.");
            }

            log.Info("Start action in silent mode. SilentMode = '" + config?.SilentMode + "', SilentModeArg = '" +
                     config?.SilentModeArgs + "'");

            try
            {
                // An unknown or null mode matches no case and does nothing.
                switch (config?.SilentMode)
                {
                    // Product installation
                    case "InstallApp":
                    {
                        log.Info("Do 'InstallApp' action. Just install product and do nothing.");
                    }
                        break;

                    // Product installation and run product
                    case "InstallAppRun":
                    {
                        log.Info("Do 'InstallAppRun' action. Install product and run it.");

                        string playStore = (config?.LaunchPlayStore == true) ? "playstore" : "";
                        // Leading space, optional token, then the quoted JSON path, e.g. `
                        // playstore "C:\x.json"`, or `  "C:\x.json"` without the flag.
                        string args = string.Format(@" {0} ""{1}""", playStore, config?.JsonPath); 

                        if (File.Exists(config?.CommunicatorPath))
                        {
                            log.Info("Start Communicator: '" + config?.CommunicatorPath + "' with arguments: '" + args + "'.");
                            // Launched in the signed-in user's session rather than as the service
                            // account.
                            ProcessExtensions.StartProcessAsCurrentUser(config?.CommunicatorPath, args);
                        }
                        else
                        {
                            log.Error("Communicator file not found: " + config?.CommunicatorPath + ".");
                        }
                        break;
                    }

                    // Product installation and start url address in web browser
                    case "InstallAppWeb":
                    {
                        log.Info("Do 'InstallAppWeb' action. Install product and open url.");
                        if (!string.IsNullOrEmpty(config?.SilentModeArgs))
                        {
                            log.Info("Open url: '" + config?.SilentModeArgs + "'.");
                            OpenUrlInBrowser(config?.SilentModeArgs);
                        }
                        else
                        {
                            log.Error("InstallAppWeb mode arguments (SilentModeArgs) is NULL.");
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error during 'DoAction' processing.", ex);
            }
        }

        /// <summary>
        /// Runs on a WMI thread; creation and modification events are ignored, and only a deletion
        /// schedules a relaunch.
        /// </summary>
        private void Watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (isShutdown || isCloseDetection)
            {
                return;
            }

            if (e.NewEvent.ClassPath.ClassName.Contains("InstanceDeletionEvent"))
            {
                isCloseDetection = true;
                log.Info("Close of Downloader detected.");

                try
                {
                    watcher?.Stop();
                }
                catch (Exception ex)
                {
                    log.Error("Error during stopping of Downloader watcher.", ex);
                }

                // Waits 10 seconds before relaunching; a shutdown during the wait cancels it.
                TimeSpan t = new TimeSpan(0, 0, 10);
                if (!mre.WaitOne(t))
                {
                    StartDownloader(downloaderConfig);
                }
            }
        }

        /// <summary>
        /// Always ends by stopping the service, even when the file is missing and nothing was
        /// started.
        /// </summary>
        private void StartDownloader(DownloaderConfig config)
        {
            if (config == null)
            {
                log.Error("Configuration (DownloaderConfig) object is null.");
                return;
            }

            log.Info("Starting Downloader.");
            if (File.Exists(config?.DownloaderFile))
            {
                // Extra 15 second delay before launch, so a relaunch after an exit takes about 25
                // seconds in total.
                Thread.Sleep(15000);

                // Each path is wrapped in quotes; a path containing a quote would break the
                // argument list.
                string args = "-q --localAppDataTempPath=\"" + config?.UserLocalAppDataTemp + "\" --profileUserPath=\"" + config?.ProfileUserPath + "\" "
                                + "--desktopUserPath=\"" + config?.DesktopUserPath + "\" "
                                + "--localAppDataPath=\"" + config?.UserLocalAppData + "\"";
                log.Info("Downloader starts from: '" + config?.DownloaderFile + "'");
                log.Info("Downloader running arguments: " + args);
                Process.Start(config?.DownloaderFile, args);
            }

            this.Stop();
        }

        /// <summary>
        /// Returns null for no arguments or any parse error. Unknown arguments are not treated as
        /// errors, because OptionSet.Parse returns them.
        /// </summary>
        private DownloaderConfig ParseConfig(string[] configParams)
        {
            if (configParams.Length > 0)
            {
                try
                {
                    var config = new DownloaderConfig();

                    var options = new OptionSet()
                    {
                        { "downloaderExePath=", v =>
                            {
                                log.Info("downloaderExePath=" + v);
                                config.DownloaderFile = v;
                            }
                        },
                        { "localAppDataTempPath=", v => { 
                                log.Info("localAppDataTempPath=" + v);
                                config.UserLocalAppDataTemp = v;
                            }
                        },
                        { "profileUserPath=", v => { 
                                log.Info("profileUserPath=" + v);
                                config.ProfileUserPath = v; 
                            }
                        },
                        { "desktopUserPath=", v => { 
                            log.Info("desktopUserPath=" + v);
                            config.DesktopUserPath = v; 
                            }
                        },
                        { "localAppDataPath=", v => { 
                            log.Info("localAppDataPath=" + v);
                            config.UserLocalAppData = v; 
                            }
                        },
                        { "communicatorPath=", v => {
                            log.Info("communicatorPath=" + v);
                            config.CommunicatorPath = v; 
                            }
                        },
                        { "jsonPath=", v => { 
                            log.Info("jsonPath=" + v);
                            config.JsonPath = v; 
                            }
                        },
                        { "silentMode=", v => { 
                            log.Info("silentMode=" + v);
                            config.SilentMode = v; 
                            }
                        },
                        { "silentModeArgs=", v => { 
                            log.Info("silentModeArgs=" + v);
                            config.SilentModeArgs = v; 
                            }
                        },
                        { "hwid=", v => {
                            log.Info("hwid=" + v);
                            config.Hwid = v;
                        }
                        },
                        { "instid=", v => {
                            log.Info("instid=" + v);
                            config.InstId = v;
                        }
                        },
                        { "apkPackageName=", v => {
                            log.Info("apkPackageName=" + v);
                            config.ApkPackageName = v;
                        }
                        },
                        { "playstore", v => {
                            log.Info("playstore");
                            config.LaunchPlayStore = (v != null);
                        }
                        },
                    };

                    options.Parse(configParams);
                    return config;
                }
                catch (Exception e)
                {
                    log.Error("Failed to parse configuration file.", e);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the file is missing, owned by another account, or cannot be
        /// deserialized.
        /// </summary>
        private DownloaderConfig ReadConfigFile(string configPath)
        {
            try
            {
                if (File.Exists(configPath))
                {
                    // Ignores a temp-directory file that another account could have planted,
                    // because its paths are later run as processes.
                    if (!IsOwnedByServiceAccount(configPath))
                    {
                        log.Error("Configuration file '" + configPath + "' is not owned by the service account. Ignoring it.");
                        return null;
                    }

                    log.Info("Read configuration from '" + configPath + "'.");
                    DownloaderConfig deserializedDowConfig = null;

                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(DownloaderConfig));
                    using (FileStream fileStream = new FileStream(configPath, FileMode.Open))
                    {
                        deserializedDowConfig = (DownloaderConfig)xmlSerializer.Deserialize(fileStream);
                    }

                    log.Info("Configuration parameters:" + Environment.NewLine
                                                          + "DownloaderFile: " + deserializedDowConfig?.DownloaderFile + Environment.NewLine
                                                          + "UserLocalAppDataTemp: " + deserializedDowConfig?.UserLocalAppDataTemp + Environment.NewLine
                                                          + "ProfileUserPath: " + deserializedDowConfig?.ProfileUserPath + Environment.NewLine
                                                          + "DesktopUserPath: " + deserializedDowConfig?.DesktopUserPath + Environment.NewLine
                                                          + "UserLocalAppData: " + deserializedDowConfig?.UserLocalAppData + Environment.NewLine
                                                          + "CommunicatorPath: " + deserializedDowConfig?.CommunicatorPath + Environment.NewLine
                                                          + "JsonPath: " + deserializedDowConfig?.JsonPath + Environment.NewLine
                                                          + "SilentMode: " + deserializedDowConfig?.SilentMode + Environment.NewLine
                                                          + "Hwid: " + deserializedDowConfig?.Hwid + Environment.NewLine
                                                          + "InstID: " + deserializedDowConfig?.InstId + Environment.NewLine
                                                          + "ApkPackageName: " + deserializedDowConfig?.ApkPackageName
                                                          + $"LaunchPlayStore: {deserializedDowConfig?.LaunchPlayStore}"
                    );

                    return deserializedDowConfig;
                }
                else
                {
                    log.Error("File not found: '" + configPath + "'.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't read Downloader configuration file '" + configPath + "'.", ex);
                return null;
            }
        }

        private void WriteConfigFile(DownloaderConfig configData, string configPath)
        {
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(DownloaderConfig));
                // Deleting first lets CreateNew succeed; CreateNew fails if the file reappears in
                // between.
                File.Delete(configPath);
                using (StreamWriter streamWriter = new StreamWriter(new FileStream(configPath, FileMode.CreateNew)) {AutoFlush = true})
                {
                    xmlSerializer.Serialize(streamWriter, configData);
                    streamWriter.Flush();
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't write Downloader configuration file '" + configPath + "'.", ex);
            }
        }


        /// <summary>
        /// Accepts LocalSystem, Administrators, or the account this process runs as; a missing
        /// owner counts as not owned.
        /// </summary>
        private static bool IsOwnedByServiceAccount(string path)
        {
            var owner = File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (owner == null)
            {
                return false;
            }

            return owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                   || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                   || owner.Equals(WindowsIdentity.GetCurrent().User);
        }

        protected override void OnStop()
        {
            log.Info("Service stopped.");
            try
            {
                watcher?.Stop();
            }
            catch (Exception ex)
            {
                log.Error("Stopping of Downloader watcher failed.", ex);
            }
        }

        private void OpenUrlInBrowser(string url)
        {
            try
            {
                Browser browser = new Browser();
                log.Info("Open url: '" + url + "' in browser: " + browser?.DefaultBrowserName + ", '" + browser?.DefaultBrowserOrChromePath + "'.");

                // Quotes in the URL become %22 so the URL stays a single quoted argument.
                string quotedUrl = "\"" + (url ?? string.Empty).Replace("\"", "%22") + "\"";

                if (string.IsNullOrEmpty(browser?.DefaultBrowserOrChromePath))
                {
                    // With an empty "" window title, start treats the quoted URL as the target
                    // rather than the title.
                    ProcessExtensions.StartProcessAsCurrentUser("cmd.exe", " /c start \"\" " + quotedUrl);
                }
                else
                {
                    ProcessExtensions.StartProcessAsCurrentUser(
                        browser?.DefaultBrowserOrChromePath,
                        " -- " + quotedUrl);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error open url in browser.", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
            this.CanShutdown = true;
        }
    }
}
