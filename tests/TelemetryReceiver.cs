/*
 * Stands in for the telemetry ingestion endpoint on a free loopback port, so the extension's
 * exporter sends to this process. The constructor finds a port, builds the connection string that
 * Ide passes to the extension, and starts a loop on the thread pool. For each request, the loop
 * decompresses a gzip body, appends each line to a shared list and replies that all lines were
 * accepted. Items reads that list under the same lock.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace nanoFramework.Tools.VisualStudio.Extension.Tests
{
    /// <summary>
    /// Receives what the Azure Monitor exporter sends, on the loopback address, keeping each item as its JSON text.
    /// </summary>
    internal sealed class TelemetryReceiver
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _items = new List<string>();

        public TelemetryReceiver()
        {
            // Binding to port 0 lets the system choose a free port, which is read and then
            // released so that HttpListener can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            ConnectionString = $"InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://127.0.0.1:{port}/";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(ReceiveAsync);
        }

        public string ConnectionString { get; }

        public string Items
        {
            get
            {
                lock (_items)
                {
                    return string.Join("\n", _items);
                }
            }
        }

        private async Task ReceiveAsync()
        {
            while (true)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                Stream body = context.Request.Headers["Content-Encoding"] == "gzip"
                    ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress)
                    : context.Request.InputStream;
                // Lines are stored as sent, without parsing, and the reply reports every line as
                // both received and accepted.
                string[] items = new StreamReader(body).ReadToEnd().Split('\n');
                lock (_items)
                {
                    _items.AddRange(items);
                }

                byte[] reply = Encoding.UTF8.GetBytes($"{{\"itemsReceived\":{items.Length},\"itemsAccepted\":{items.Length},\"errors\":[]}}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
    }
}
