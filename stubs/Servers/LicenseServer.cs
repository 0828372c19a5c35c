// STAND-IN for the licence server (the real one can't be had here). Built only into the test project.
// A small HTTP server on 127.0.0.1 that ALWAYS refuses: every activation and validation (POST /activate,
// POST /validate) is answered not valid, with the server's message. Point the program at it with
// LICENSE_SERVER_URL = its Url. It keeps the last request's body, so a test can see what the program sent.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Selmelia.Stubs.Servers
{
    public sealed class LicenseServer : LoopbackHttpServer
    {
        public const string RefusalMessage = "This license key is not valid.";

        public string? LastRequestBody { get; private set; }

        protected override void Answer(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream))
                LastRequestBody = reader.ReadToEnd();

            byte[] body = Encoding.UTF8.GetBytes($"{{\"valid\":false,\"licenseType\":\"Free\",\"message\":\"{RefusalMessage}\"}}");
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
