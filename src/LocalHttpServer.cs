/*
 * Serves JSON over HTTP on the loopback address through a single handler delegate. Start binds the
 * port and runs a background thread that takes one request at a time. Handle adds CORS headers for
 * extension origins, answers preflight, reads the query and body, calls the handler with the path,
 * and turns its return value or exception into a JSON reply. Stop sets the flag before stopping
 * the listener, so the loop exits instead of treating the unblocked GetContext as a failed
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SpareDesktopAgent
{
    internal sealed class LocalHttpServer
    {
        private readonly int port;
        private readonly RequestHandler handler;
        private readonly HttpListener listener = new HttpListener();
        private Thread thread;
        /// <summary>
        /// Volatile because Stop writes it from another thread while ListenLoop reads it.
        /// </summary>
        private volatile bool stopped;

        public LocalHttpServer(int port, RequestHandler handler)
        {
            this.port = port;
            this.handler = handler;
        }

        /// <summary>
        /// Returns false when the port cannot be listened on (taken, or not reserved for this user).
        /// </summary>
        public bool Start()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try
            {
                listener.Start();
            }
            catch
            {
                return false;
            }
            thread = new Thread(ListenLoop);
            // A background thread does not keep the process alive after the rest of the app exits.
            thread.IsBackground = true;
            thread.Name = "SpareDesktopAgentHttp";
            thread.Start();
            return true;
        }

        private void ListenLoop()
        {
            while (!stopped)
            {
                HttpListenerContext context = null;
                try
                {
                    // Requests are handled one after another on this thread, so a slow handler
                    // delays every later request.
                    context = listener.GetContext();
                    Handle(context);
                }
                catch
                {
                    if (stopped) break;
                    // A request that failed before its reply was written is not left open.
                    try { context?.Response.Abort(); } catch { }
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            // Only the browser extension (Chrome and Edge give it a chrome-extension:// origin) may
            // read the replies from a browser; web pages get no CORS grant.
            string origin = context.Request.Headers["Origin"];
            if (origin != null && origin.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
            {
                response.Headers["Access-Control-Allow-Origin"] = origin;
                response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }
            // This header goes to every origin; only Allow-Origin decides whether a browser page
            // may read the reply.
            response.Headers["Access-Control-Allow-Headers"] = "Content-Type";

            // Preflight gets an empty 204 and never reaches the handler.
            if (context.Request.HttpMethod == "OPTIONS")
            {
                response.StatusCode = 204;
                response.Close();
                return;
            }

            Dictionary<string, string> query = ParseQuery(context.Request.Url == null ? "" : context.Request.Url.Query);
            string body = "";
            if (context.Request.HasEntityBody)
            {
                // ContentEncoding is never null: without a declared charset it is the system's ANSI
                // page, so an undeclared body is read as the UTF-8 that JSON is.
                string type = context.Request.ContentType ?? "";
                using (StreamReader reader = new StreamReader(context.Request.InputStream, type.IndexOf("charset=", StringComparison.OrdinalIgnoreCase) >= 0 ? context.Request.ContentEncoding : Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
            }

            int status = 200;
            object data;
            try
            {
                // A handler exception becomes status 500 with ok false and the exception message
                // as reason.
                data = handler(context.Request.Url == null ? "/" : context.Request.Url.AbsolutePath, query, body);
            }
            catch (Exception ex)
            {
                status = 500;
                data = new Dictionary<string, object> { { "ok", false }, { "reason", ex.Message } };
            }

            string json = new JavaScriptSerializer().Serialize(data);
            byte[] payload = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = payload.Length;
            // Write errors, such as a client that has already disconnected, are ignored.
            try
            {
                using (Stream stream = response.OutputStream)
                {
                    stream.Write(payload, 0, payload.Length);
                }
            }
            catch
            {
            }
        }

        public void Stop()
        {
            stopped = true;
            try { listener.Stop(); } catch { }
            try { listener.Close(); } catch { }
        }

        /// <summary>
        /// Splits on &amp; and on the first =, then decodes + as a space along with percent
        /// escapes. Keys ignore case and a repeated key keeps its last value, so ?a=1&amp;A=2&amp;b
        /// gives a=2 and b="".
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string raw)
        {
            Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (String.IsNullOrEmpty(raw)) return query;
            string[] parts = (raw[0] == '?' ? raw.Substring(1) : raw).Split('&');
            foreach (string part in parts)
            {
                if (String.IsNullOrEmpty(part)) continue;
                string[] pair = part.Split(new char[] { '=' }, 2);
                string key = Uri.UnescapeDataString(pair[0].Replace("+", " "));
                string value = pair.Length > 1 ? Uri.UnescapeDataString(pair[1].Replace("+", " ")) : "";
                query[key] = value;
            }
            return query;
        }
    }
}
