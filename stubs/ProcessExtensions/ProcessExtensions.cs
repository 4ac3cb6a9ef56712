// Stand-in for murrayju.ProcessExtensions (not served by NuGet): the service starts the process for
// the user it runs as, with the arguments it is given, instead of in the signed-in user's session.
using System.Diagnostics;

namespace murrayju.ProcessExtensions
{
    public static class ProcessExtensions
    {
        public static bool StartProcessAsCurrentUser(string appPath, string cmdLine)
        {
            using (Process.Start(new ProcessStartInfo(appPath, cmdLine) { UseShellExecute = false }))
            {
                return true;
            }
        }
    }
}
