// STAND-IN for the support mailbox's SMTP relay (the real one can't be had here). Built only into the test project.
// A tiny plain SMTP server on 127.0.0.1 (no TLS, no AUTH) that accepts every message and keeps its raw text.
// Point the program at it with SMTP_HOST = 127.0.0.1, SMTP_PORT = its Port and SMTP_SSL = false.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Selmelia.Stubs.Servers
{
    public sealed class SmtpServer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public int Port { get; }
        public BlockingCollection<string> Messages { get; } = new BlockingCollection<string>();

        public SmtpServer()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptLoop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // listener stopped
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                try
                {
                    writer.WriteLine("220 127.0.0.1 SMTP stand-in");
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                        switch (command)
                        {
                            case "DATA":
                                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                                var message = new StringBuilder();
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    message.AppendLine(line);
                                Messages.Add(message.ToString());
                                writer.WriteLine("250 OK");
                                break;
                            case "QUIT":
                                writer.WriteLine("221 Bye");
                                return;
                            default: // EHLO, HELO, MAIL, RCPT, RSET, NOOP
                                writer.WriteLine("250 OK");
                                break;
                        }
                    }
                }
                catch (IOException) { } // client went away
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
