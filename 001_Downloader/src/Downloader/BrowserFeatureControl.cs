/*
 * Decides whether the embedded browser can play video, and writes per-executable browser feature
 * settings into the current user's registry hive. IsHtml5Supported rules out N editions of Windows
 * 10, judged from an operating-system name string, and any WebBrowser control that reports major
 * version 8. SetBrowserFeatureControl writes one DWORD per feature under the FeatureControl key.
 * The emulation mode comes from the Internet Explorer version read from the local-machine hive.
 * Nothing is cached: each call reads the registry or creates a browser control again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Windows.Forms;
using log4net;
using Microsoft.Win32;

namespace Downloader
{
    public class BrowserFeatureControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool IsHtml5Supported(string os)
        {
            // Matching ignores case. For example, "Microsoft Windows 10 Pro N" lowercases to a
            // string that contains "windows 10" and ends with " n", so the method returns false. A
            // null os throws here.
            var osLower = os.ToLowerInvariant();
            if (osLower.Contains("windows 10") && osLower.EndsWith(" n"))
            {
                log.Debug("Video will not be displayed. Windows 10 N version detected");
                return false;
            }

            if (IsInternetExplorer8())
            {
                log.Debug("Video will not be displayed. WebBrowser is based on IE8");
                return false;
            }

            return true;
        }

        public static void SetBrowserFeatureControl()
        {
            // Every value is stored under this file name. The settings therefore apply only to a
            // process started from a file with exactly this name, and a renamed executable gets
            // none of them.
            string appName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

            // Return if run under Visual Studio IDE
            if ((string.Compare(appName, "devenv.exe", true) == 0) ||
                (string.Compare(appName, "XDesProc.exe", true) == 0))
                return;

            SetBrowserFeatureControlKey("FEATURE_BROWSER_EMULATION", appName, GetBrowserEmulationMode());
            SetBrowserFeatureControlKey("FEATURE_AJAX_CONNECTIONEVENTS", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_ENABLE_CLIPCHILDREN_OPTIMIZATION", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_MANAGE_SCRIPT_CIRCULAR_REFS", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_DOMSTORAGE", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_GPU_RENDERING", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_IVIEWOBJECTDRAW_DMLT9_WITH_GDI", appName, 0);
            SetBrowserFeatureControlKey("FEATURE_DISABLE_LEGACY_COMPRESSION", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_LOCALMACHINE_LOCKDOWN", appName, 0);
            SetBrowserFeatureControlKey("FEATURE_BLOCK_LMZ_OBJECT", appName, 0);
            SetBrowserFeatureControlKey("FEATURE_BLOCK_LMZ_SCRIPT", appName, 0);
            SetBrowserFeatureControlKey("FEATURE_DISABLE_NAVIGATION_SOUNDS", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_SCRIPTURL_MITIGATION", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_SPELLCHECKING", appName, 0);
            SetBrowserFeatureControlKey("FEATURE_STATUS_BAR_THROTTLING", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_TABBED_BROWSING", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_VALIDATE_NAVIGATE_URL", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_WEBOC_DOCUMENT_ZOOM", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_WEBOC_POPUPMANAGEMENT", appName, 0);
            SetBrowserFeatureControlKey("FEATURE_WEBOC_MOVESIZECHILD", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_ADDON_MANAGEMENT", appName, 0);
            SetBrowserFeatureControlKey("FEATURE_WEBSOCKET", appName, 1);
            SetBrowserFeatureControlKey("FEATURE_WINDOW_RESTRICTIONS", appName, 0);
            SetBrowserFeatureControlKey("FEATURE_XMLHTTP", appName, 1);
        }

        private static void SetBrowserFeatureControlKey(string feature, string appName, uint value)
        {
            // CreateSubKey opens the feature key if it exists and creates it if not, so the first
            // run and later runs take the same path. Any earlier value for this executable is
            // overwritten.
            using (var key = Registry.CurrentUser.CreateSubKey(
                String.Concat(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\", feature),
                RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                key.SetValue(appName, value, RegistryValueKind.DWord);
            }
        }

        private static uint GetBrowserEmulationMode()
        {
            var ieVersion = 7;
            using (var ieKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer",
                RegistryKeyPermissionCheck.ReadSubTree,
                RegistryRights.QueryValues))
            {
                // svcVersion is read first, and Version only when svcVersion is absent. If neither
                // exists, the method throws rather than choosing a mode.
                var version = ieKey.GetValue("svcVersion");
                if (null == version)
                {
                    version = ieKey.GetValue("Version");
                    if (null == version)
                        throw new ApplicationException("Microsoft Internet Explorer is required!");
                }

                // The initial 7 is always replaced. On failure TryParse writes 0 to its out
                // argument, so an unparsable version becomes 0 and keeps the 11000 default.
                int.TryParse(version.ToString().Split('.')[0], out ieVersion);
            }

            uint mode = 11000; // Internet Explorer 11. Webpages are displayed in IE11 edge mode, regardless of the !DOCTYPE directive.

            // Only majors 7 to 10 get their own mode, and every other value, including 11 and 0,
            // keeps 11000. For example, "10.0.9200.16384" splits to "10" and gives 10000.
            switch (ieVersion)
            {
                case 7:
                    mode = 7000; // Webpages are displayed in IE7 Standards mode, regardless of the !DOCTYPE directive.
                    break;
                case 8:
                    mode = 8000; // Webpages are displayed in IE8 Standards mode, regardless of the !DOCTYPE directive.
                    break;
                case 9:
                    mode = 9000; // Internet Explorer 9. Webpages containing standards-based !DOCTYPE directives are displayed in IE9 mode.
                    break;
                case 10:
                    mode = 10000; // Internet Explorer 10. Webpages containing standards-based !DOCTYPE directives are displayed in IE10 Standards mode.
                    break;
            }

            return mode;
        }

        private static bool IsInternetExplorer8()
        {
            string browserVersion;
            // The control is created only to read its Version and is disposed straight away.
            using (var browser = new WebBrowser())
            {
                browserVersion = browser.Version.ToString();
            }

            log.Debug($"IE version is '{browserVersion}'");
            // Only a leading "8." matches. "8.0.7601.17514" returns true, while "11.0.9600" does
            // not.
            return browserVersion.StartsWith("8.");
        }
    }
}
