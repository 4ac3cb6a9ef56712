using System;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace DalvaTor
{
    /// <summary>
    /// The user's default http browser as the registry names it, falling back to Chrome's install
    /// path; both stay empty when neither is found.
    /// </summary>
    public class Browser
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string DefaultBrowserName { get; } = string.Empty;

        public string DefaultBrowserOrChromePath { get; } = string.Empty;

        public Browser()
        {
            try
            {
                using (var userChoice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    DefaultBrowserName = userChoice?.GetValue("ProgId") as string ?? string.Empty;
                }

                if (!string.IsNullOrEmpty(DefaultBrowserName))
                {
                    using (var command = Registry.ClassesRoot.OpenSubKey(DefaultBrowserName + @"\shell\open\command"))
                    {
                        DefaultBrowserOrChromePath = ExePath(command?.GetValue(null) as string);
                    }
                }

                if (string.IsNullOrEmpty(DefaultBrowserOrChromePath))
                {
                    using (var chrome = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe"))
                    {
                        DefaultBrowserOrChromePath = ExePath(chrome?.GetValue(null) as string);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't read the default browser from the registry.", ex);
            }
        }

        /// <summary>
        /// The exe of a command line such as '"C:\b\browser.exe" -- "%1"': the quoted part, else the
        /// text up to the first space; empty when that file does not exist.
        /// </summary>
        private static string ExePath(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return string.Empty;
            }

            command = command.Trim();
            string path = command.StartsWith("\"")
                ? command.Substring(1, Math.Max(command.IndexOf('"', 1) - 1, 0))
                : command.Split(' ')[0];
            return File.Exists(path) ? path : string.Empty;
        }
    }
}
