// Part of the stand-in servers (built only into the test project): an HTTP listener on a free port of
// 127.0.0.1 that hands each request to the stand-in deriving from it.
using System;
using System.Net;
using System.Net.Sockets;

namespace Selmelia.Stubs.Servers
{
    public abstract class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        protected LoopbackHttpServer()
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

        protected abstract void Answer(HttpListenerContext context);

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try { context = _listener.EndGetContext(ar); _listener.BeginGetContext(OnRequest, null); }
            catch (Exception) { return; } // listener stopped

            Answer(context);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
