// Stand-in for the Windows service manager's custom commands and shutdown, which mono-service
// lacks: loads the service exe with its own .config, creates its service, calls OnStart with the
// given arguments, then OnCustomCommand(128|129), or OnShutdown when the service's CanShutdown asks for it.
// Usage: mono ServiceHost.exe SERVICE.exe 128|129|shutdown [start arguments...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace Stubs
{
    public static class ServiceHost
    {
        public static void Main(string[] args)
        {
            string service = Path.GetFullPath(args[0]);
            if (AppDomain.CurrentDomain.FriendlyName != "service")
            {
                var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(service), ConfigurationFile = service + ".config" };
                AppDomain.CreateDomain("service", null, setup).ExecuteAssembly(Assembly.GetExecutingAssembly().Location, args);
                return;
            }

            Type serviceType = Assembly.LoadFrom(service).GetTypes().First(t => typeof(ServiceBase).IsAssignableFrom(t));
            var instance = (ServiceBase)Activator.CreateInstance(serviceType);

            Call(instance, "OnStart", new object[] { args.Skip(2).ToArray() });
            if (args[1] != "shutdown")
            {
                Call(instance, "OnCustomCommand", int.Parse(args[1]));
            }
            else if (instance.CanShutdown)
            {
                Call(instance, "OnShutdown");
            }
            else
            {
                Console.WriteLine("ServiceHost: shutdown was not asked for (CanShutdown is false).");
            }
        }

        private static void Call(ServiceBase service, string handler, params object[] arguments)
        {
            Console.WriteLine($"ServiceHost: {handler}({string.Join(" ", arguments.Select(a => a is string[] s ? string.Join(" ", s) : a))})");
            typeof(ServiceBase).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, arguments);
        }
    }
}
