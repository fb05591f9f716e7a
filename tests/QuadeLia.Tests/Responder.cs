/*
 * Serves HTTP on a free loopback port from a background thread, handling one request at a time in
 * arrival order. Each request body is read as UTF-8, parsed as a form and recorded before the
 * test's reply function picks the status and body for its path; Dispose closes the listener, which
 * ends the thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace QuadeLia.Tests
{
    /// <summary>
    /// An HTTP/1.0 responder on 127.0.0.1 for one test: records each request and answers it with the
    /// status and body the test gives for its path, closing the connection after each reply.
    /// </summary>
    sealed class Responder : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Appended under a lock by the serving thread; entry i is the i-th request received.
        /// </summary>
        public readonly List<(string Path, string Body, NameValueCollection Form, NameValueCollection Headers)> Requests = new List<(string, string, NameValueCollection, NameValueCollection)>();
        public string Url { get; }

        public Responder(Func<string, NameValueCollection, (int Status, string Body)> reply)
        {
            // Binding to port 0 lets the OS pick a free port, which the listener claims once the
            // probe is stopped.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends the loop and
                    // the thread.
                    try { context = listener.GetContext(); } catch { return; }
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // JSON bodies are parsed as forms too; tests read Body for those instead of
                    // Form.
                    var form = HttpUtility.ParseQueryString(body);
                    lock (Requests) Requests.Add((context.Request.Url.AbsolutePath, body, form, context.Request.Headers));
                    var (status, text) = reply(context.Request.Url.AbsolutePath, form);
                    context.Response.StatusCode = status;
                    context.Response.ProtocolVersion = HttpVersion.Version10;
                    context.Response.KeepAlive = false;
                    byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
                    // An exact length lets the client read the body to its end without waiting on
                    // the connection.
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
