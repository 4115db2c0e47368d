// Stand-in for the outside servers: the points-reporting site www.workforceaustralia.gov.au (with its
// sign-in) and the two driver download servers, storage.googleapis.com and msedgedriver.azureedge.net.
// All three are served by one TLS listener whose self-signed certificate names them, reached through
// a local CONNECT proxy. The proxy's port goes to DIR/proxy.port and the certificate to DIR/cert.pem.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Stubs
{
    static class Server
    {
        const string Reporting = "/individuals/obligations/points/points-reporting";
        static readonly string[] Hosts = { "www.workforceaustralia.gov.au", "storage.googleapis.com", "msedgedriver.azureedge.net" };
        static readonly List<string> Recorded = new List<string>();

        public static void Run(string dir)
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (string host in Hosts)
            {
                names.AddDnsName(host);
            }
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(Path.Combine(dir, "cert.pem"), cert.ExportCertificatePem());

            // Only the build that the installed chromedriver is can be served.
            var chromedriver = Process.Start(new ProcessStartInfo("/usr/bin/chromedriver", "--version") { RedirectStandardOutput = true });
            string version = chromedriver.StandardOutput.ReadToEnd().Split(' ')[1];

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert)));
            var app = builder.Build();
            // The entry is named without the .exe suffix that the real chromedriver-win64.zip and
            // edgedriver_win64.zip give their drivers, and it is the only file in the zip, whereas
            // the real archives also carry notice or license files.
            app.MapGet("/chrome-for-testing-public/{v}/win64/chromedriver-win64.zip", (string v) => DriverZip(v == version, "chromedriver-win64/chromedriver"));
            app.MapGet("/{v}/edgedriver_win64.zip", (string v) => DriverZip(v == version, "msedgedriver"));
            app.MapGet("/login", (string returnUrl) => Results.Content(
                "<!DOCTYPE html><title>Sign in</title><form method=\"post\"><input type=\"hidden\" name=\"returnUrl\" value=\""
                + WebUtility.HtmlEncode(returnUrl) + "\"><button>Sign in</button></form>", "text/html"));
            app.MapPost("/login", (HttpContext ctx) =>
            {
                ctx.Response.Cookies.Append("signedin", "1", new CookieOptions { Expires = DateTimeOffset.Now.AddYears(1), Secure = true });
                return Results.Redirect(ctx.Request.Form["returnUrl"].ToString());
            });
            app.MapGet(Reporting, (HttpContext ctx) => SignedIn(ctx) ?? Results.Content(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "site.html"))
                .Replace("<!--applications-->", string.Concat(Recorded.Select(a => "<li>" + WebUtility.HtmlEncode(a) + "</li>"))), "text/html"));
            app.MapPost("/applications", async (HttpContext ctx) =>
            {
                if (SignedIn(ctx) is IResult login)
                {
                    return login;
                }
                string application = JsonSerializer.Serialize(await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(ctx.Request.Body));
                lock (Recorded)
                {
                    Recorded.Add(application);
                }
                Console.WriteLine("Recorded: " + application);
                return Results.Ok();
            });
            app.MapFallback((HttpContext ctx) => SignedIn(ctx) ?? Results.NotFound());
            app.Start();
            int tls = new Uri(app.Urls.First()).Port;

            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            File.WriteAllText(Path.Combine(dir, "proxy.port.tmp"), ((IPEndPoint)proxy.LocalEndpoint).Port.ToString());
            File.Move(Path.Combine(dir, "proxy.port.tmp"), Path.Combine(dir, "proxy.port"), true);
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await proxy.AcceptTcpClientAsync();
                    _ = Task.Run(() => Tunnel(client, tls));
                }
            });
            app.WaitForShutdown();
        }

        // Not signed in: every page goes to the sign-in page, which returns to the page asked for.
        static IResult SignedIn(HttpContext ctx)
        {
            return ctx.Request.Cookies.ContainsKey("signedin") ? null : Results.Redirect("/login?returnUrl=" + Uri.EscapeDataString(ctx.Request.Path + ctx.Request.QueryString));
        }

        // The zip holds a script that starts this assembly as the driver, marked executable.
        static IResult DriverZip(bool served, string entryName)
        {
            if (!served)
            {
                return Results.NotFound();
            }
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                ZipArchiveEntry entry = archive.CreateEntry(entryName);
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write("#!/bin/sh\nexec dotnet '" + typeof(Server).Assembly.Location + "' driver \"$@\"\n");
            }
            return Results.File(zip.ToArray(), "application/zip");
        }

        // Answers CONNECT to one of the three hosts with a tunnel to the TLS listener; no other host can be reached.
        static async Task Tunnel(TcpClient client, int tls)
        {
            using (client)
            {
                NetworkStream down = client.GetStream();
                var head = new List<byte>();
                while (head.Count < 4 || head[^1] != '\n' || head[^3] != '\n')
                {
                    int b = down.ReadByte();
                    if (b < 0)
                    {
                        return;
                    }
                    head.Add((byte)b);
                }
                string[] request = System.Text.Encoding.ASCII.GetString(head.ToArray()).Split(' ', ':');
                if (request[0] != "CONNECT" || !Hosts.Contains(request[1]))
                {
                    return;
                }
                using var server = new TcpClient();
                await server.ConnectAsync(IPAddress.Loopback, tls);
                NetworkStream up = server.GetStream();
                await down.WriteAsync(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                await Task.WhenAny(down.CopyToAsync(up), up.CopyToAsync(down));
            }
        }
    }
}
