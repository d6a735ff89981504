// Stand-in for the game's web server (scene bundles, images, and the game's HTTP API): serves the
// files of a folder over HTTP on loopback, and answers the paths that a caller registers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Servers
{
    public class WebServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;

        /// <summary>Dynamic answers by path (e.g. "/bikegame/index.php"): the request's query in, the body out.</summary>
        public readonly Dictionary<string, Func<System.Collections.Specialized.NameValueCollection, string>> Routes =
            new Dictionary<string, Func<System.Collections.Specialized.NameValueCollection, string>>();

        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        public WebServer(string root, int port)
        {
            this.root = Path.GetFullPath(root);
            Port = port;
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            Console.WriteLine("web: GET " + context.Request.Url.PathAndQuery);
            byte[] body = null;
            Func<System.Collections.Specialized.NameValueCollection, string> route;
            if (Routes.TryGetValue(path, out route))
            {
                body = Encoding.UTF8.GetBytes(route(context.Request.QueryString));
                context.Response.ContentType = "application/json; charset=utf-8";
            }
            else
            {
                string file = Path.GetFullPath(Path.Combine(root, path.TrimStart('/')));
                if (file.StartsWith(root) && File.Exists(file))
                    body = File.ReadAllBytes(file);
            }
            try
            {
                if (body == null)
                    context.Response.StatusCode = 404;
                else
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
