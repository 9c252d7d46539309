using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    public class LocalHttpServerTests
    {
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async System.Threading.Tasks.Task AnswersJsonWithCorsAndTurnsAThrowingHandlerIntoA500()
        {
            int port = FreePort();
            var server = new LocalHttpServer(port, (path, query, body) =>
            {
                if (path == "/fail") throw new InvalidOperationException("broken handler");
                return new Dictionary<string, object> { { "path", path }, { "name", query.ContainsKey("Name") ? query["Name"] : "" }, { "body", body } };
            });
            server.Start();
            try
            {
                using (var client = new HttpClient())
                {
                    string origin = "http://127.0.0.1:" + port;
                    // The browser extension may read the reply.
                    HttpResponseMessage ok = await client.SendAsync(new HttpRequestMessage(HttpMethod.Post, origin + "/echo?name=a+b%21&flag")
                    {
                        Content = new StringContent("{\"x\":1}", Encoding.UTF8, "application/json"),
                        Headers = { { "Origin", "chrome-extension://spare" } }
                    });
                    Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
                    Assert.Equal("application/json", ok.Content.Headers.ContentType.MediaType);
                    Assert.Equal("chrome-extension://spare", ok.Headers.GetValues("Access-Control-Allow-Origin").Single());
                    Assert.Equal("true", ok.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
                    var echoed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await ok.Content.ReadAsStringAsync());
                    Assert.Equal("/echo", echoed["path"]);
                    Assert.Equal("a b!", echoed["name"]);
                    Assert.Equal("{\"x\":1}", echoed["body"]);

                    // A body that declares no charset is read as UTF-8.
                    var plain = new ByteArrayContent(Encoding.UTF8.GetBytes("{\"label\":\"终端 Café\"}"));
                    plain.Headers.TryAddWithoutValidation("Content-Type", "application/json");
                    HttpResponseMessage undeclared = await client.PostAsync(origin + "/echo", plain);
                    Assert.Equal("{\"label\":\"终端 Café\"}", new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await undeclared.Content.ReadAsStringAsync())["body"]);

                    // A web page gets no grant to read it.
                    HttpResponseMessage preflight = await client.SendAsync(new HttpRequestMessage(new HttpMethod("OPTIONS"), origin + "/echo")
                    {
                        Headers = { { "Origin", "https://page.example" } }
                    });
                    Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
                    Assert.Equal("Content-Type", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
                    Assert.False(preflight.Headers.Contains("Access-Control-Allow-Origin"));
                    Assert.False(preflight.Headers.Contains("Access-Control-Allow-Private-Network"));

                    HttpResponseMessage failed = await client.GetAsync(origin + "/fail");
                    Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
                    var reason = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await failed.Content.ReadAsStringAsync());
                    Assert.Equal(false, reason["ok"]);
                    Assert.Equal("broken handler", reason["reason"]);
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
