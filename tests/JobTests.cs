using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// Each job of the program, run as its users run it through stubs/run, in a fresh machine folder.
// One class, so that no two runs (which end each other's browsers) go at once.
public class JobTests
{
    /// <summary>
    /// Computed once, when the class loads. Application puts it in every expected record, so the
    /// program must send the day as two-digit day, two-digit month and four-digit year, joined by
    /// slashes.
    /// </summary>
    static readonly string Today = DateTime.Now.ToString("dd/MM/yyyy");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder. The two runs in
    /// the first test share one, and the second run sees what the first left there.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("edgedriversample-test").FullName;

    [Fact]
    public void ChromeDownloadsTheDriverWaitsForSignInAndReportsEachLineThenKeepsDriverAndSignIn()
    {
        List<string> first = Run(new[] { "Acme Pty Ltd", "Beta Co" }, new[] { "R1", "R2" }, new[] { "Welder", "Cook" },
            new[] { "Work From Home", "Parramatta" }, "0", "0", SignIn);
        Assert.Contains("DownloadingNewVersion", first);
        Assert.Contains("VersionUpdated", first);
        // The version on the program's "filecurr:" line must match what it saved in
        // apps/chromeversion.txt.
        Assert.Equal(first.Single(l => l.StartsWith("filecurr:")).Substring("filecurr:".Length), File.ReadAllText(Path.Combine(folder, "apps", "chromeversion.txt")));
        Assert.Contains("LoginPage", first);
        // Only the success, error and completion markers are kept, so their order is checked while
        // other progress lines are ignored.
        Assert.Equal(new[] { "S:R1", "S:R2", "Complete" }, first.Where(l => l.StartsWith("S:") || l.StartsWith("E:") || l == "Complete"));
        // A plain "Parramatta" is expected to reach the site as "Parramatta NSW 2150", while "Work
        // From Home" passes unchanged.
        Assert.Equal(new[]
        {
            Application("Acme Pty Ltd", "Welder", "Work From Home"),
            Application("Beta Co", "Cook", "Parramatta NSW 2150"),
        }, Recorded(first));

        // No callback is given, so nothing would sign in. The absence of LoginPage confirms that
        // the first run's sign-in carried over.
        List<string> second = Run(new[] { "Gamma Ltd" }, new[] { "R3" }, new[] { "Baker" }, new[] { "Work From Home" }, "0", "0", null);
        Assert.DoesNotContain("DownloadingNewVersion", second);
        Assert.DoesNotContain("LoginPage", second);
        Assert.Contains("S:R3", second);
        Assert.Equal(new[] { Application("Gamma Ltd", "Baker", "Work From Home") }, Recorded(second));
    }

    [Fact]
    public void HeadlessEdgeDropsAnEntryWithFieldErrorsAndGoesOn()
    {
        string version = null;
        List<string> lines = Run(new[] { "Acme Pty Ltd", "Beta Co" }, new[] { "R1", "R2" }, new[] { "Welder", "Cook" },
            new[] { "Nowhere", "Penrith" }, "0", "-1", line =>
            {
                version ??= line == "LoginPage" ? DevTools("version") : null;
                SignIn(line);
            }, "-headless");
        Assert.Contains("DownloadingNewVersion", lines);
        Assert.NotEmpty(File.ReadAllText(Path.Combine(folder, "apps", "edgeversion.txt")));
        Assert.Contains("HeadlessChrome", version);
        // "Nowhere" makes the first entry fail with E:R1 and leaves no record for it. The run
        // still goes on to report R2, with Penrith expanded to "Penrith NSW 2750".
        Assert.Equal(new[] { "E:R1", "S:R2", "Complete" }, lines.Where(l => l.StartsWith("S:") || l.StartsWith("E:") || l == "Complete"));
        Assert.Equal(new[] { Application("Beta Co", "Cook", "Penrith NSW 2750") }, Recorded(lines));
    }

    [Fact]
    public void WaitsUntilTheUserMendsTheFieldsThenSubmits()
    {
        // The empty employer leaves the form's employer fields blank, so the program waits for the
        // user.
        List<string> lines = Run(new[] { "" }, new[] { "R1" }, new[] { "Welder" }, new[] { "Work From Home" }, "-1", "0", line =>
        {
            SignIn(line);
            if (line == "WaitingUserInput")
            {
                // Setting value alone fires no event, so an input event is dispatched for each
                // field to let the page's scripts see the typed text. Both fields get the same
                // text, which matches Application's use of one employer for name and contact.
                Evaluate("for (const n of ['employerName', 'employerContact']) {"
                    + " const i = document.querySelector(`[name='form.submissionData.${n}']`);"
                    + " i.value = 'Typed Pty Ltd'; i.dispatchEvent(new Event('input')); }");
            }
        });
        Assert.Contains("WaitingUserInput", lines);
        Assert.Contains("S:R1", lines);
        Assert.Equal(new[] { Application("Typed Pty Ltd", "Welder", "Work From Home") }, Recorded(lines));
    }

    [Fact]
    public void ABrowserClosedByTheUserEndsTheRun()
    {
        List<string> lines = Run(new[] { "" }, new[] { "R1" }, new[] { "Welder" }, new[] { "Work From Home" }, "-1", "-1", line =>
        {
            SignIn(line);
            if (line == "WaitingUserInput")
            {
                // Closing the only page through /json/close stands in for the user closing the
                // browser. The program is expected to report UserClosedEdge and submit nothing.
                DevTools("close/" + (string)Page()["id"]);
            }
        }, "-headless");
        Assert.Contains("UserClosedEdge", lines);
        Assert.DoesNotContain("S:R1", lines);
        Assert.Empty(Recorded(lines));
    }

    [Fact]
    public void AMissingInputFileIsReportedAndLogged()
    {
        // employers is null, so employers.txt is never written and the program must fail on the
        // missing file.
        List<string> lines = Run(null, new[] { "R1" }, new[] { "Welder" }, new[] { "Work From Home" }, "0", "0", null);
        string message = lines.Single(l => l.StartsWith("SomethingWentWrong:")).Substring("SomethingWentWrong:".Length);
        // The log must hold exactly one line, because Single throws on zero or several.
        string logged = File.ReadLines(Path.Combine(folder, "apps", "Temp", "Logs", "ApplyToMyGovErrorLog.txt")).Single();
        Assert.EndsWith(": " + message, logged);
        // The log line is a timestamp, then ": ", then the message. Removing the message and the 2
        // characters of ": " from the end must leave text that parses as a date and time.
        Assert.True(DateTime.TryParse(logged.Substring(0, logged.Length - message.Length - 2), out _));
    }

    /// <summary>
    /// Builds the text the server prints for an application. The server re-serialises the posted
    /// object key by key, and the comparison is by whole string, so the program must send these
    /// keys in this order.
    /// </summary>
    static string Application(string employer, string title, string location)
    {
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["employerName"] = employer, ["employerContact"] = employer, ["jobTitle"] = title,
            ["location"] = location, ["method"] = "Online", ["date"] = Today,
        });
    }

    static IEnumerable<string> Recorded(List<string> lines)
    {
        return lines.Where(l => l.StartsWith("Recorded: ")).Select(l => l.Substring("Recorded: ".Length)).ToList();
    }

    // Writes the four input files (null: none) and runs stubs/run on them, handing each output line to
    // the user, who acts in the browser.
    List<string> Run(string[] employers, string[] references, string[] titles, string[] locations,
        string behaviorChoice, string browser, Action<string> user, params string[] more)
    {
        string[] files = { "employers.txt", "references.txt", "titles.txt", "locations.txt" };
        string[][] contents = { employers, references, titles, locations };
        // A null entry in contents skips its file, which lets a test leave an input missing.
        for (int i = 0; i < 4; i++)
        {
            if (contents[i] != null)
            {
                File.WriteAllLines(Path.Combine(folder, files[i]), contents[i]);
            }
        }
        var start = new ProcessStartInfo("bash") { WorkingDirectory = folder, RedirectStandardOutput = true };
        // From the test output folder, which sits three folders below the tests project (bin,
        // configuration, framework), four steps up reach the folder that holds stubs.
        start.ArgumentList.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/run")));
        // Argument order: the four file names, "0", "apps/", behaviorChoice, browser, then any
        // extras such as "-headless". The "apps/" value is the folder that the assertions search
        // for saved versions and logs.
        foreach (string arg in files.Concat(new[] { "0", "apps/", behaviorChoice, browser }).Concat(more))
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["STUBS_MACHINE"] = Path.Combine(folder, "machine");
        using Process run = Process.Start(start);
        // This is a one-shot timer, with a period of -1. After 240 seconds it kills the run, which
        // makes ReadLine return null, and the test then fails on its assertions instead of
        // hanging.
        using var timeout = new System.Threading.Timer(_ => Process.Start("kill", run.Id.ToString()), null, 240_000, -1);
        var lines = new List<string>();
        // Each line goes to the callback before the next line is read. The callback therefore acts
        // while the program is waiting at that step.
        for (string line; (line = run.StandardOutput.ReadLine()) != null;)
        {
            lines.Add(line);
            user?.Invoke(line);
        }
        run.WaitForExit();
        return lines;
    }

    void SignIn(string line)
    {
        if (line == "LoginPage")
        {
            Evaluate("if (document.title == 'Sign in') document.forms[0].submit()");
        }
    }

    string DevTools(string path)
    {
        // Single throws unless exactly one browser profile under the folder has written this file.
        // The file's first line is the DevTools port.
        string file = Directory.GetFiles(folder, "DevToolsActivePort", SearchOption.AllDirectories).Single();
        using var http = new HttpClient();
        return http.GetStringAsync("http://127.0.0.1:" + File.ReadLines(file).First() + "/json/" + path).Result;
    }

    JsonNode Page()
    {
        // The first target of type page is taken, which skips service workers and other non-page
        // targets.
        return JsonNode.Parse(DevTools("list")).AsArray().First(p => (string)p["type"] == "page");
    }

    void Evaluate(string script)
    {
        using var socket = new ClientWebSocket();
        socket.ConnectAsync(new Uri((string)Page()["webSocketDebuggerUrl"]), default).Wait();
        byte[] message = JsonSerializer.SerializeToUtf8Bytes(new { id = 1, method = "Runtime.evaluate", @params = new { expression = script } });
        socket.SendAsync(message, WebSocketMessageType.Text, true, default).Wait();
        // Waiting for one incoming message, which is the reply to request id 1, makes the script
        // finish before Evaluate returns. Any error the script raises is not checked.
        socket.ReceiveAsync(new byte[65536], default).Wait();
    }
}
