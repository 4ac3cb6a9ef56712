/*
 * Builds the run's StartupData from app settings, applies command-line overrides to its paths,
 * then downloads and deserializes JSON application data with retries. ParseStartupArgs calls
 * GetDefaultStartupData first and UpdateJsonPath last, so the local JSON file paths follow any
 * overridden LocalAppDataPath. TryReadApplicationData calls ReadApplicationData in a loop and
 * counts failures against RetryCount. For common apps it may switch to DefaultUrl and rewrite
 * GameJsonFilePath in the shared StartupData. Configuration and parse errors are logged rather
 * than thrown, so callers can receive a partly filled object or null.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Common.Managers;
using Common.Objects;
using Downloader.Objects;
using log4net;
using Mono.Options;
using Newtonsoft.Json;

namespace Downloader
{
    public class StartupDataManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static StartupData GetDefaultStartupData()
        {
            StartupData startupData = null;
            try
            {
                startupData = new StartupData
                {
                    LocalAppDataPath = Path.Combine(UsersPathUtility.GetLoggedUserLocalApplicationDataPath(), "BelvoTo"),
                    LocalAppDataTempPath = Path.Combine(UsersPathUtility.GetLoggedUserLocalApplicationDataTempPath(), "BelvoTo_resume"),
                    ProfileUserPath = UsersPathUtility.GetLoggedUserProfilePath(),
                    DesktopUserPath = UsersPathUtility.GetLoggedUserDesktopPath(),
                    InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "BelvoTo")
                };

                startupData.GameJsonUrl = ConfigurationManager.AppSettings["GameUrl"];
                log.Info("GameJsonUrl: " + startupData.GameJsonUrl);
                startupData.PlaystoreJsonUrl = ConfigurationManager.AppSettings["PlayStoreUrl"];
                log.Info("PlaystoreJsonUrl: " + startupData.PlaystoreJsonUrl);
                startupData.InstallerUrl = ConfigurationManager.AppSettings["InstallerUrl"];
                log.Info("InstallerUrl: " + startupData.InstallerUrl);
                // bool.Parse throws on a missing or non-boolean CommonApp value. The catch below
                // then returns the object with every later setting left unset.
                startupData.IsCommonApp = bool.Parse(ConfigurationManager.AppSettings["CommonApp"]);
                log.Info($"CommonApp: {startupData.IsCommonApp}");
                startupData.DefaultUrl = ConfigurationManager.AppSettings["DefaultUrl"] ?? String.Empty;
                log.Info($"DefaultUrl: {startupData.DefaultUrl}");
                int retryCount;
                // A missing or unparseable value falls back to 5.
                startupData.RetryCount = int.TryParse(ConfigurationManager.AppSettings["RetryCount"], out retryCount) ? retryCount : 5;
                log.Info($"RetryCount: {startupData.RetryCount}");

                startupData.SilentMode = ConfigurationManager.AppSettings["SilentMode"] ?? "InstallApp";
                log.Info("SilentMode: " + startupData.SilentMode);
                startupData.SilentModeArg = ConfigurationManager.AppSettings["SilentModeArg"] ?? String.Empty;
                log.Info("SilentModeArg: " + startupData.SilentModeArg);
                startupData.ThirdPartyExe = ConfigurationManager.AppSettings["ThirdPartyExe"];
                log.Info("ThirdPartyExe: " + startupData.ThirdPartyExe);
                startupData.ThirdPartyExeArg = ConfigurationManager.AppSettings["ThirdPartyExeArg"] ?? String.Empty;
                log.Info("ThirdPartyExeArg: " + startupData.ThirdPartyExeArg);
                // A process with no main module yields a null file name, because Path.GetFileName
                // returns null for null.
                startupData.ExeFileName = Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName);
                log.Info("ExeFileName: " + startupData.ExeFileName);

                if (startupData.IsCommonApp)
                {
                    // The executable's file name is passed to the parser, and the game URL is
                    // filled in as a template from the result before the file paths are derived.
                    startupData.CommonAppData = CommonAppDataManager.ParseCommonAppData(startupData.ExeFileName);

                    startupData.GameJsonUrl = CommonAppDataManager.ParseTemplateUrl(startupData.CommonAppData, startupData.GameJsonUrl);
                    UpdateJsonPath(startupData);
                }
            }
            catch (Exception ex)
            {
                // If the object initializer itself throws, null is returned. A later failure
                // returns the partly filled object.
                log.Error("Wrong configuration in downloader.config", ex);
            }

            return startupData;
        }

        public static StartupData UpdateJsonPath(StartupData startupData)
        {
            try
            {
                // The local file keeps the last segment of the game URL, so a URL ending in
                // game.json maps to game.json inside LocalAppDataPath. An empty URL gives a null
                // path.
                startupData.GameJsonFilePath = !string.IsNullOrEmpty(startupData.GameJsonUrl) ? 
                    Path.Combine(startupData.LocalAppDataPath, Path.GetFileName(startupData.GameJsonUrl)) : 
                    null;
                log.Info("GameJsonFilePath: " + startupData.GameJsonFilePath);

                // The play-store file always uses the fixed name playstore.json, whatever the URL
                // ends with.
                startupData.PlaystoreJsonFilePath = !string.IsNullOrEmpty(startupData.PlaystoreJsonUrl) ? 
                    Path.Combine(startupData.LocalAppDataPath, "playstore.json") : 
                    null;
                log.Info("PlaystoreJsonFilePath: " + startupData.PlaystoreJsonFilePath);
            }
            catch (Exception ex)
            {
                // The error is only logged, and the object is returned with whichever paths were
                // set before it.
                log.Error("Wrong configuration in downloader.config", ex);
            }

            return startupData;
        }

        public static StartupData ParseStartupArgs(string[] args)
        {
            StartupData startupData = null;

            try
            {
                startupData = GetDefaultStartupData();

                foreach (var item in args)
                {
                    log.Info("Command-line argument: " + item);
                }

                // With no arguments the option parser is skipped, but the file paths are still
                // recomputed.
                if(args.Length == 0)
                    return UpdateJsonPath(startupData);

                // Prototypes ending in '=' require a value, and a missing value throws into the
                // catch below. The q option takes no value.
                var p = new OptionSet()
                {
                    {"q|quite", "quite mode", v =>
                            {
                                // A bare -q passes a non-null value and turns quiet mode on. The
                                // same flag with a trailing '-' passes null and turns it off.
                                log.Info("Downloader works in " + (v == null ? "normal" : "silent") + " mode.");
                                startupData.IsQuietMode = v != null;
                            }},
                    {"tmp|localAppDataTempPath=", "Temp Path", v =>
                            {
                                log.Info("localAppDataTempPath: " + v);
                                startupData.LocalAppDataTempPath = v;
                            }},
                    {"p|profileUserPath=", "Profile User Path", v =>
                            {
                                log.Info("profileUserPath: " + v);
                                startupData.ProfileUserPath = v;
                            }},
                    {"d|desktopUserPath=", "Desktop User Path", v =>
                            {
                                log.Info("desktopUserPath: " + v);
                                startupData.DesktopUserPath = v;
                            }},
                    {"app|localAppDataPath=", "LocalAppData Path", v =>
                            {
                                log.Info("localAppDataPath: " + v);
                                startupData.LocalAppDataPath = v;
                            }}
                };

                log.Info("Reading configuration arguments.");
                // Options are applied in order as they are parsed. If a later one fails, the
                // earlier overrides stay in the returned object.
                var extra = p.Parse(args);
                foreach (var item in extra)
                {
                    log.Info("Extra argument: " + item);
                }

                return UpdateJsonPath(startupData);
            }
            catch (Exception ex)
            {
                // After an error the object is returned without the final UpdateJsonPath, so its
                // file paths may not reflect overridden paths.
                log.Error("Can't get startup data", ex);
            }

            return startupData;
        }

        private static T ReadApplicationData<T>(string jsonUrl, string jsonFile) where T : ApplicationDataBase
        {
            log.Info("Reading application data from: " + jsonUrl);
            using (var wc = new WebClient())
            {
                // The file is overwritten on each download and then read back from disk. Network
                // failures reach the caller as WebException.
                wc.DownloadFile(new Uri(jsonUrl), jsonFile);
            }

            if (File.Exists(jsonFile))
            {
                string strJsonSettings = File.ReadAllText(jsonFile);
                log.Info("Data read from json: '" + strJsonSettings + "'");
                // DeserializeObject returns null for JSON whose content is null, and the caller
                // treats that like a failed read.
                return JsonConvert.DeserializeObject<T>(strJsonSettings);
            }

            log.Error("Can't find file: '" + jsonFile + "'");
            return null;
        }

        public static T TryReadApplicationData<T>(StartupData startupData, string jsonUrl, string jsonFile, bool isQuietMode, Func<string, bool> errorMessageCallback) where T : ApplicationDataBase
        {
            int retry = 0;
            T applicationData = null;
            // A null result without an exception is not counted. If errorMessageCallback returns
            // true, the method ends with null; if it returns false, the loop tries again at once
            // with no pause.
            while (applicationData == null)
            {
                // Allows RetryCount + 1 counted failures; with the default 5 that is 6.
                if (retry > startupData.RetryCount)
                    return null;

                try
                {
                    applicationData = ReadApplicationData<T>(jsonUrl, jsonFile);
                    if (applicationData == null && errorMessageCallback("Can't read application data from server."))
                        return null;
                }
                catch (WebException ex)
                {
                    // The fallback to DefaultUrl happens only when all of these hold: the app is a
                    // common app, DefaultUrl is set, the server returned an HTTP error status, and
                    // T is named exactly ApplicationData.
                    if (startupData.IsCommonApp && !string.IsNullOrEmpty(startupData.DefaultUrl) &&
                        ex.Status == WebExceptionStatus.ProtocolError && typeof(T).Name == "ApplicationData")
                    {
                        // jsonFile stays reassigned for any later iteration, and the rest of the run reads the game JSON from it.
                        jsonFile = startupData.GameJsonFilePath = Path.Combine(startupData.LocalAppDataPath, Path.GetFileName(startupData.DefaultUrl));
                        // An exception from this fallback read is not caught here and leaves the
                        // method. A null result sends the loop back to jsonUrl, now with the new
                        // jsonFile.
                        applicationData = ReadApplicationData<T>(startupData.DefaultUrl, jsonFile);
                    }
                    else
                    {
                        log.Warn($"Failed to read default application data from: '{startupData.GameJsonUrl}'", ex);
                        // In quiet mode web failures are not counted, so retries continue every 10
                        // seconds for as long as the server keeps failing.
                        retry += isQuietMode ? 0 : 1;
                        Thread.Sleep(10000);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to read application data from: '" + startupData.GameJsonUrl + "'", ex);
                    // Other errors are counted in both modes. With RetryCount 5, the sixth failure
                    // raises retry to 6, and after six 10-second pauses (about a minute) the
                    // method returns null.
                    retry++;
                    Thread.Sleep(10000);
                }
            }

            return applicationData;
        }
    }
}
