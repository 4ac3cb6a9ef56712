// Stand-in for the emulator's Communicator, started by the Downloader (or DalvaTor) with
// ` [playstore] "<json path>"`: records its arguments in Communicator.log beside itself, reads the
// JSON, then reports progress to ipc://localhost:PORT/Progressing through Common.dll's
// ICommonProgress (PORT: COMMUNICATOR_IPC_PORT, else 18100) up to ProgressComplete.
using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using CommonProgressing;

namespace Stubs
{
    public static class Communicator
    {
        public static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            File.AppendAllText(Path.Combine(folder, "Communicator.log"), string.Join(" ", args) + Environment.NewLine);
            string json = File.ReadAllText(args[args.Length - 1]);
            Console.WriteLine($"Read {json.Length} characters of JSON.");

            string port = Environment.GetEnvironmentVariable("COMMUNICATOR_IPC_PORT") ?? "18100";
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            var progress = (ICommonProgress)Activator.GetObject(typeof(ICommonProgress), $"ipc://localhost:{port}/Progressing");
            for (int value = 0; value <= 100; value += 20)
            {
                progress.SetProgressValue(value, (int)CommonProgressSource.Communicator);
                Thread.Sleep(300);
            }

            progress.ProgressComplete();
            return 0;
        }
    }
}
