// STAND-IN for the update server (the real one can't be had here). Built only into the test project.
// A small HTTP server on 127.0.0.1 that serves the files of one folder: "version.txt" (the latest version)
// and "QuickRemoveSetup.exe" (the installer). Point the program at it with UPDATE_SERVER_URL = its Url.
using System;
using System.IO;
using System.Net;

namespace Selmelia.Stubs.Servers
{
    public sealed class UpdateServer : LoopbackHttpServer
    {
        private readonly string _folder;

        public UpdateServer(string folder) => _folder = folder;

        protected override void Answer(HttpListenerContext context)
        {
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
        }
    }
}
