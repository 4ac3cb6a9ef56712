/*
 * Builds per-user folder paths (the profile, AppData\Local, its Temp folder and the Desktop) by
 * joining the current Windows account name onto the parent folder of USERPROFILE. When the process
 * runs as SYSTEM the name is empty. Only the Temp method handles that case, by falling back to
 * Path.GetTempPath.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using log4net;

namespace Downloader
{
    public class UsersPathUtility
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetUserLoggedUserName()
        {
            WindowsIdentity current = WindowsIdentity.GetCurrent();

            if (current.IsSystem)
                return string.Empty;

            string[] nameParts = current.Name.Split(new char[] { '\\'});
            return nameParts[nameParts.Length - 1];
        }

        public static string GetLoggedUserProfilePath()
        {
            string loggedUserName = GetUserLoggedUserName();
            // With an empty user name, Path.Combine returns the profiles folder itself.
            return Path.Combine(GetProfilesFolderPath(), loggedUserName);
        }

        public static string GetLoggedUserLocalApplicationDataPath()
        {
            return Path.Combine(GetLoggedUserProfilePath(), Path.Combine("AppData", "Local"));
        }

        public static string GetLoggedUserLocalApplicationDataTempPath()
        {
            if (string.IsNullOrEmpty(GetUserLoggedUserName()))
                return Path.GetTempPath();

            return Path.Combine(GetLoggedUserLocalApplicationDataPath(), "Temp");
        }

        public static string GetLoggedUserDesktopPath()
        {
            return Path.Combine(GetLoggedUserProfilePath(), "Desktop");
        }

        private static string GetProfilesFolderPath()
        {
            string userRoot = Environment.GetEnvironmentVariable("USERPROFILE");

            if (userRoot.IndexOf("systemprofile", StringComparison.InvariantCultureIgnoreCase) < 0)
            {
                userRoot = userRoot.Substring(0, userRoot.LastIndexOf('\\') + 1);
            }

            return userRoot;
        }
    }
}
