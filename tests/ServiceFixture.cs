using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SpareDesktopAgent.Tests
{
    /// <summary>
    /// Starts the stand-in Spare service (stubs/SpareService, built by the test project before the
    /// tests) on a free loopback port under the dotnet host, and points the project's clients at it.
    /// The settings are read once, into static fields, so every test that talks to the service
    /// joins the one collection and so shares this one instance, made before those classes load.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string Collection = "Spare service";
        /// <summary>The release the stand-in offers: the build's own version, so the gate says Current.</summary>
        public const string Release = "0.7.0";
        private readonly Process process;
        private readonly StringBuilder log = new StringBuilder();
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "spare-tests-" + Guid.NewGuid().ToString("N"));

        public string BaseUrl { get; }

        public ServiceFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("SPARE_API_BASE", BaseUrl);
            Environment.SetEnvironmentVariable("SPARE_WEB_BASE", BaseUrl);
            Environment.SetEnvironmentVariable("SPARE_UPDATE_ENDPOINT", BaseUrl + "/v1/client/update");
            // Credentials saved under the user's data folder would outlive this run's stand-in,
            // whose accounts live only in its memory; each run gets a folder of its own (Mono
            // reads XDG_DATA_HOME for LocalApplicationData).
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder);
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "stubs", "SpareService", "SpareService.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var dll = root == null ? null : Path.Combine(root, "stubs", "SpareService", "bin", "Debug", "net10.0", "SpareService.dll");
            if (dll == null || !File.Exists(dll))
                throw new InvalidOperationException("The stand-in is not built: dotnet build stubs/SpareService");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --port " + port + " --version " + Release)
            {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
            });
            // Its stdout is the mail that carries the verification codes.
            process.OutputDataReceived += (sender, line) => { if (line.Data != null) lock (log) log.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (Send("GET", "/v1/public/market/history?range=1h").Status != 200)
            {
                if (process.HasExited || DateTime.UtcNow > deadline)
                    throw new InvalidOperationException("The stand-in did not start:\n" + Log);
                Thread.Sleep(100);
            }
        }

        public string Log { get { lock (log) return log.ToString(); } }

        /// <summary>The code of the latest verification mail to this address, waiting a little for it.</summary>
        public string MailedCode(string email)
        {
            for (var attempt = 0; attempt < 50; attempt++)
            {
                var mails = Regex.Matches(Log, "mail to=" + Regex.Escape(email) + " code=(\\d{6})");
                if (mails.Count > 0) return mails[mails.Count - 1].Groups[1].Value;
                Thread.Sleep(100);
            }
            throw new InvalidOperationException("No mail to " + email);
        }

        /// <summary>One request to the stand-in (its admin endpoints, the login page form); 0 when it does not answer.</summary>
        public (int Status, string Body) Send(string method, string pathAndQuery, string body = null,
            string contentType = "application/json")
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + pathAndQuery);
            request.Method = method;
            request.Timeout = 5000;
            try
            {
                if (body != null || method != "GET")
                {
                    var data = Encoding.UTF8.GetBytes(body ?? "");
                    request.ContentType = contentType;
                    request.ContentLength = data.Length;
                    using (var output = request.GetRequestStream()) output.Write(data, 0, data.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return ((int)response.StatusCode, reader.ReadToEnd());
            }
            catch (WebException error) when (error.Response is HttpWebResponse failed)
            {
                using (var reader = new StreamReader(failed.GetResponseStream(), Encoding.UTF8))
                    return ((int)failed.StatusCode, reader.ReadToEnd());
            }
            catch (WebException)
            {
                return (0, null);
            }
        }

        public void Dispose()
        {
            try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); }
            catch (InvalidOperationException) { }
            process.Dispose();
            try { Directory.Delete(dataFolder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    [CollectionDefinition(ServiceFixture.Collection)]
    public sealed class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
