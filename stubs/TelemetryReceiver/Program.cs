// Stand-in for the Application Insights ingestion service (Azure Monitor): a loopback HTTP receiver for what the Azure
// Monitor OpenTelemetry exporter sends to <IngestionEndpoint>v2.1/track (gzip-compressed, newline-delimited JSON
// envelopes). It prints each item on a line and answers with the counts, as the service does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace nanoFramework.Tools.TelemetryReceiver
{
    /// <summary>
    /// The receiver.
    /// </summary>
    internal static class Program
    {
        private static readonly string[] s_shownFields = { "name", "message", "responseCode", "success", "properties" };
        private static readonly JavaScriptSerializer s_json = new JavaScriptSerializer();

        /// <summary>
        /// Listens on 127.0.0.1 on the port given as first argument until Ctrl+C, or until standard input closes.
        /// </summary>
        /// <param name="args">The port.</param>
        private static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
            listener.Start();
            Console.WriteLine($"Telemetry receiver listening on http://127.0.0.1:{args[0]}/");

            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }

                Environment.Exit(0);
            })
            { IsBackground = true }.Start();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Receive(context);
                }
                catch (Exception ex)
                {
                    // the sender may have gone away: no answer then
                    Console.WriteLine("Failed to read a request: " + ex.Message);
                    context.Response.Abort();
                }
            }
        }

        /// <summary>
        /// Prints the items of a track request and answers with how many were received and accepted.
        /// </summary>
        private static void Receive(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            if (request.HttpMethod != "POST" || !(request.Url.AbsolutePath == "/v2.1/track" || request.Url.AbsolutePath == "/v2/track"))
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }

            Stream body = request.InputStream;
            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }

            int received = 0;
            List<object> errors = new List<object>();
            using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        Console.WriteLine(Describe(s_json.Deserialize<Dictionary<string, object>>(line)));
                    }
                    catch (Exception ex)
                    {
                        errors.Add(new { index = received, statusCode = 400, message = ex.Message });
                    }

                    received++;
                }
            }

            byte[] reply = Encoding.UTF8.GetBytes(s_json.Serialize(new { itemsReceived = received, itemsAccepted = received - errors.Count, errors }));
            context.Response.StatusCode = errors.Count == 0 ? 200 : 206;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Describes an envelope on one line: its data's base type, then its name, message, response code, success
        /// and properties as compact JSON.
        /// </summary>
        private static string Describe(Dictionary<string, object> envelope)
        {
            Dictionary<string, object> data = (Dictionary<string, object>)envelope["data"];
            Dictionary<string, object> baseData = (Dictionary<string, object>)data["baseData"];
            return data["baseType"] + " " + s_json.Serialize(baseData.Where(f => s_shownFields.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Value));
        }
    }
}
