// Stand-in for the statistics server, the log service and the content server: serves the files of
// one folder on 127.0.0.1, answers every other request with 200 (GETs under /api and /loggly
// included; any other missing file is 404), and records each request it receives.
// Usage: mono ContentServer.exe FOLDER PORT RECORD_FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class ContentServer
    {
        public class Request
        {
            public string Method;
            public string Url;
            public byte[] Body;

            public string BodyText => Encoding.UTF8.GetString(Body);

            public override string ToString() => $"{Method} {Url} {(Body.Length > 2000 ? Body.Length + " bytes" : BodyText)}";
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private volatile bool stopped;

        public List<Request> Requests { get; } = new List<Request>();

        public event Action<Request> Received;

        public ContentServer(string folder, int port)
        {
            this.folder = folder;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            var server = new ContentServer(args[0], int.Parse(args[1]));
            server.Received += r => File.AppendAllText(args[2], r.ToString().Replace("\n", " ") + Environment.NewLine);
            server.Start();
            Console.WriteLine($"Serving {args[0]} on http://127.0.0.1:{args[1]}/, recording to {args[2]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (!stopped)
                {
                    try
                    {
                        Handle(listener.GetContext());
                    }
                    catch (Exception ex) when (!stopped)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            stopped = true;
            listener.Close();
        }

        /// <summary>
        /// The requests received so far whose URL contains the text.
        /// </summary>
        public List<Request> Find(string urlPart)
        {
            lock (Requests)
            {
                return Requests.FindAll(r => r.Url.Contains(urlPart));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            using (var body = new MemoryStream())
            using (var response = context.Response)
            {
                context.Request.InputStream.CopyTo(body);
                var request = new Request { Method = context.Request.HttpMethod, Url = context.Request.RawUrl, Body = body.ToArray() };
                lock (Requests)
                {
                    Requests.Add(request);
                }

                Received?.Invoke(request);
                string path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                byte[] content = Encoding.UTF8.GetBytes("OK");
                if (request.Method == "GET" && File.Exists(path))
                {
                    content = File.ReadAllBytes(path);
                }
                else if (request.Method == "GET" && !request.Url.StartsWith("/api") && !request.Url.StartsWith("/loggly"))
                {
                    response.StatusCode = 404;
                }

                response.ContentLength64 = content.Length;
                response.OutputStream.Write(content, 0, content.Length);
            }
        }
    }
}
