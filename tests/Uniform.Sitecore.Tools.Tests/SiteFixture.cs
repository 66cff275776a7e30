using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Each site builds and starts through stubs/run.sh; two builds at once would collide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Uniform.Sitecore.Tools.Tests;

// Starts the stand-in website with stubs/run.sh on a free loopback port and stops it at the end.
public class SiteFixture : IDisposable
{
    public const string Token = "test-token";

    private readonly Process process;

    private readonly HttpClient client;

    public SiteFixture() : this(Token)
    {
    }

    protected SiteFixture(string token)
    {
        var root = AppContext.BaseDirectory;
        // This climbs parent folders from the test binaries until it reaches the folder holding
        // stubs/run.sh.
        while (!File.Exists(Path.Combine(root, "stubs", "run.sh")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        }

        // Port 0 lets the OS pick a free port. The listener is stopped so the site can bind that
        // port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var start = new ProcessStartInfo("bash", $"{root}/stubs/run.sh {port} {SiteDir}");
        // The site reads its token from this variable. NoTokenSiteFixture passes an empty string.
        start.Environment["UNIFORM_API_TOKEN"] = token;
        process = Process.Start(start);
        client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/Tools/"), Timeout = TimeSpan.FromMinutes(3) };

        // The fixture polls once a second for up to five minutes. If the site process has exited,
        // or the deadline has passed, the HttpRequestException propagates.
        var deadline = DateTime.Now.AddMinutes(5);
        while (true)
        {
            try
            {
                // A request without a token still gets a success status, since the refusal is in
                // the body. Any answer therefore means the site is up.
                Send("CreateApiKey.aspx", "text/plain");
                return;
            }
            catch (HttpRequestException) when (DateTime.Now < deadline && !process.HasExited)
            {
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so SiteDir is set when run.sh is
    /// started.
    /// </summary>
    public string SiteDir { get; } = Path.Combine(Path.GetTempPath(), "uniform-site-" + Guid.NewGuid().ToString("N"));

    // Calls a tool page with the token and returns its plain-text log.
    public string Run(string tool, string query = "") => Send($"{tool}.aspx?token={Token}&{query}", "text/plain");

    public string Send(string pathAndQuery, string accept)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, pathAndQuery);
        request.Headers.Add("Accept", accept);
        var response = client.Send(request);
        return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
    }

    public void Dispose()
    {
        // kill sends SIGTERM to the bash process. The fixture then waits for that process to exit.
        Process.Start("kill", process.Id.ToString()).WaitForExit();
        process.WaitForExit();
    }
}

// A site with no token configured.
public sealed class NoTokenSiteFixture : SiteFixture
{
    public NoTokenSiteFixture() : base("")
    {
    }
}
