// Stand-in for msedgedriver and for Edge itself, and the way Chrome reaches the stand-in network:
// started by Selenium with --port=N, it runs /usr/bin/chromedriver on another port and passes the
// WebDriver protocol through. A new session's Edge capabilities become Chromium's, and the session
// gets the proxy of HTTPS_PROXY and acceptInsecureCerts; the program's own options pass unchanged.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs
{
    static class Driver
    {
        public static void Run(string[] args)
        {
            // Every argument except --port= is ignored here, whereas msedgedriver, like
            // chromedriver, also acts on options such as --verbose and --log-path.
            int port = int.Parse(args.First(a => a.StartsWith("--port=")).Substring("--port=".Length));
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int inner = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var chromedriver = Process.Start("/usr/bin/chromedriver", "--port=" + inner);
            chromedriver.EnableRaisingEvents = true;
            chromedriver.Exited += (s, e) => Environment.Exit(0);
            var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + inner), Timeout = Timeout.InfiniteTimeSpan };
            while (true)
            {
                try
                {
                    http.GetAsync("/status").Result.EnsureSuccessStatusCode();
                    break;
                }
                catch (AggregateException)
                {
                    Thread.Sleep(100);
                }
            }
            string proxy = new Uri(Environment.GetEnvironmentVariable("HTTPS_PROXY")).Authority;

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port));
            var app = builder.Build();
            app.Run(async ctx =>
            {
                var request = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), ctx.Request.Path + ctx.Request.QueryString);
                string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                if (ctx.Request.Method == "POST")
                {
                    request.Content = new StringContent(ctx.Request.Path == "/session" ? NewSession(body, proxy) : body, Encoding.UTF8, "application/json");
                }
                HttpResponseMessage response = await http.SendAsync(request);
                ctx.Response.StatusCode = (int)response.StatusCode;
                ctx.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                await response.Content.CopyToAsync(ctx.Response.Body);
            });
            app.Run();
        }

        static string NewSession(string body, string proxy)
        {
            JsonNode session = JsonNode.Parse(body);
            var sets = new List<JsonNode> { session["capabilities"]?["alwaysMatch"] };
            sets.AddRange(session["capabilities"]?["firstMatch"]?.AsArray() ?? new JsonArray());
            foreach (JsonObject caps in sets.OfType<JsonObject>())
            {
                if ((string)caps["browserName"] == "MicrosoftEdge")
                {
                    caps["browserName"] = "chrome";
                }
                if (caps.Remove("ms:edgeOptions", out JsonNode edgeOptions))
                {
                    caps["goog:chromeOptions"] = edgeOptions;
                }
                caps["acceptInsecureCerts"] = true;
                caps["proxy"] = new JsonObject { ["proxyType"] = "manual", ["sslProxy"] = proxy };
            }
            return session.ToJsonString();
        }
    }
}
