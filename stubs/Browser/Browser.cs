// Stand-in for the user's web browser: records the URLs it is given in Browser.log beside itself.
// "mono Browser.exe --register" makes it the default http browser in Mono's registry
// (UserChoice ProgId and that ProgId's shell\open\command), where DalvaTor's Browser looks.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Stubs
{
    public static class Browser
    {
        private const string ProgId = "StubBrowserURL";

        public static void Main(string[] args)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            if (args.Length == 1 && args[0] == "--register")
            {
                using (var choice = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    choice.SetValue("ProgId", ProgId);
                }

                using (var command = Registry.ClassesRoot.CreateSubKey(ProgId + @"\shell\open\command"))
                {
                    command.SetValue(null, $"\"{exe}\" -- \"%1\"");
                }

                Console.WriteLine($"{exe} is the default browser.");
                return;
            }

            File.AppendAllText(Path.ChangeExtension(exe, ".log"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
