// STAND-IN for the update server (the real one can't be had here). Built only into the test project.
// A small HTTP server on 127.0.0.1 that serves the files of one folder: "version.txt" (the latest version)
// and "QuickRemoveSetup.exe" (the installer). Point the program at it with UPDATE_SERVER_URL = its Url.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Selmelia.Stubs.Servers
{
    public sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        public string Url { get; }

        public UpdateServer(string folder)
        {
            _folder = folder;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(ar); _listener.BeginGetContext(OnRequest, null); }
            catch (Exception) { return; } // listener stopped

            string path = Path.Combine(_folder, Path.GetFileName(context.Request.Url.AbsolutePath));
            if (File.Exists(path))
            {
                byte[] body = File.ReadAllBytes(path);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
