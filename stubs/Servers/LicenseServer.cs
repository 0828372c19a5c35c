// STAND-IN for the licence server (the real one can't be had here). Built only into the test project.
// A small HTTP server on 127.0.0.1 that ALWAYS refuses: every activation and validation (POST /activate,
// POST /validate) is answered not valid, with the server's message. Point the program at it with
// LICENSE_SERVER_URL = its Url. It keeps the last request's body, so a test can see what the program sent.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Selmelia.Stubs.Servers
{
    public sealed class LicenseServer : IDisposable
    {
        public const string RefusalMessage = "This license key is not valid.";

        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }
        public string? LastRequestBody { get; private set; }

        public LicenseServer()
        {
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

            using (var reader = new StreamReader(context.Request.InputStream))
                LastRequestBody = reader.ReadToEnd();

            byte[] body = Encoding.UTF8.GetBytes($"{{\"valid\":false,\"licenseType\":\"Free\",\"message\":\"{RefusalMessage}\"}}");
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
