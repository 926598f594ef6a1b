/*
 * Tests AiGatewayClient against real HTTP endpoints on loopback. OneShot serves one canned reply
 * and records the request path and body, so each test can check what the client sent and how it
 * parsed the answer. The failure tests cover HTTP status codes, an unparsable body, a null or
 * empty base URL and a port with nothing listening. Each of these must surface as an
 * AiGatewayException carrying a specific AiFailure. The last test starts a Python gateway script
 * from the repository's stubs folder and checks its trial countdown and point extraction end to
 * end. It returns early when python3 cannot be started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Fieldbench.Core.Ai;
using Xunit;

namespace Fieldbench.Tests;

public class AiGatewayClientTests
{
    /// <summary>
    /// Two frames shared by the explain tests. The second has a null summary, and the tests check
    /// that the hex, direction, status and summary values reach the request body.
    /// </summary>
    private static readonly AiFrame[] Frames =
    {
        new("12:00:00.000", "TX", "01 03 00 00 00 02 C4 0B", "Read holding 0..1", "ok"),
        new("12:00:00.050", "RX", "01 83 02 C0 F1", null, "warning"),
    };

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused port. The listener is stopped at once so the
    /// caller can bind that number itself.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Handles exactly one HTTP request. The constructor starts listening, and a background task
    /// accepts the first request, replies with the given status and body, and completes with the
    /// request's path and body. Dispose closes the listener.
    /// </summary>
    internal sealed class OneShot : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }
        public Task<(string Path, string Body)> Request { get; }

        public OneShot(int status, string body)
        {
            // HttpListener prefixes must end with a slash, so Url carries one. The tests pass it
            // both trimmed and untrimmed.
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Request = Task.Run(async () =>
            {
                // Only the first incoming request is accepted and answered.
                var ctx = await _listener.GetContextAsync();
                string got = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
                return (ctx.Request.Url!.AbsolutePath, got);
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task Explain_SendsFramesAndQuestion_AndParsesReply()
    {
        using var server = new OneShot(200, """
            {"model":"m1","summary":"two frames","causes":[{"code":"EXC","label":"Exception 02","valueText":"1 of 2","fraction":0.5}],
             "checks":[{"code":"MAP","label":"Check the register map","valueText":"unit 1"}],
             "notes":[{"field":"function","text":"0x83"}],"trialLeft":3}
            """);
        // The URL is passed without its trailing slash here and with it in the extract test. Both
        // must reach the /v1/... paths, so the client joins paths correctly either way.
        var r = await new AiGatewayClient(server.Url.TrimEnd('/')).ExplainAsync(Frames, "Why exception?");
        // Awaiting Request after the client call returns what the server actually received.
        var (path, body) = await server.Request;

        Assert.Equal("/v1/explain", path);
        // frames[1] is the RX frame with the null summary, so only the first frame's summary is
        // compared.
        using var doc = JsonDocument.Parse(body);
        Assert.Equal("Why exception?", doc.RootElement.GetProperty("question").GetString());
        var frames = doc.RootElement.GetProperty("frames");
        Assert.Equal(2, frames.GetArrayLength());
        Assert.Equal("01 83 02 C0 F1", frames[1].GetProperty("hex").GetString());
        Assert.Equal("RX", frames[1].GetProperty("direction").GetString());
        Assert.Equal("warning", frames[1].GetProperty("status").GetString());
        Assert.Equal("Read holding 0..1", frames[0].GetProperty("summary").GetString());

        Assert.Equal("m1", r.Model);
        Assert.Equal("two frames", r.Summary);
        // Assert.Single checks that there is exactly one item and returns it. Record equality then
        // compares every field of the parsed item.
        Assert.Equal(new AiCause("EXC", "Exception 02", "1 of 2", 0.5), Assert.Single(r.Causes));
        Assert.Equal(new AiCheck("MAP", "Check the register map", "unit 1"), Assert.Single(r.Checks));
        Assert.Equal(new AiNote("function", "0x83"), Assert.Single(r.Notes));
        Assert.Equal(3, r.TrialLeft);
    }

    [Fact]
    public async Task Extract_SendsText_AndParsesReply()
    {
        using var server = new OneShot(200, """
            {"model":"m2","suggestedBase":1,"points":[{"address":"40001","name":"Temp","type":"F32","order":"ABCD","scale":0.1,"unit":"°C","access":"R/W"}],"trialLeft":4}
            """);
        var r = await new AiGatewayClient(server.Url).ExtractPointsAsync("40001 Temp F32 x0.1 °C");
        var (path, body) = await server.Request;

        Assert.Equal("/v1/extract", path);
        Assert.Equal("40001 Temp F32 x0.1 °C", JsonDocument.Parse(body).RootElement.GetProperty("text").GetString());
        Assert.Equal(1, r.SuggestedBase);
        Assert.Equal(new AiPoint("40001", "Temp", "F32", "ABCD", 0.1, "°C", "R/W"), Assert.Single(r.Points));
        Assert.Equal(4, r.TrialLeft);
    }

    /// <summary>
    /// A 429 maps to QuotaOut. A 503 with an empty body and a 200 with a body that is not JSON both
    /// map to Offline, so a parse failure is reported like an unreachable gateway.
    /// </summary>
    [Theory]
    [InlineData(429, "{\"error\":\"quota\"}", AiFailure.QuotaOut)]
    [InlineData(503, "", AiFailure.Offline)]
    [InlineData(200, "not json", AiFailure.Offline)]
    public async Task Failures_MapToKind(int status, string body, AiFailure expected)
    {
        using var server = new OneShot(status, body);
        // The question is null here, so the failure must come from the reply alone.
        var e = await Assert.ThrowsAsync<AiGatewayException>(() => new AiGatewayClient(server.Url).ExplainAsync(Frames, null));
        Assert.Equal(expected, e.Failure);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    public async Task NoBaseUrl_IsOffline(string? url)
    {
        // No server exists in this test, so the Offline failure follows from the null or empty URL
        // itself.
        var e = await Assert.ThrowsAsync<AiGatewayException>(() => new AiGatewayClient(url).ExtractPointsAsync("40001 X"));
        Assert.Equal(AiFailure.Offline, e.Failure);
    }

    [Fact]
    public async Task NothingListening_IsOffline()
    {
        // FreePort's listener is already stopped, so the connection is refused. The client must
        // report this as Offline, not as a raw socket exception.
        var client = new AiGatewayClient($"http://127.0.0.1:{FreePort()}");
        var e = await Assert.ThrowsAsync<AiGatewayException>(() => client.ExplainAsync(Frames, "q"));
        Assert.Equal(AiFailure.Offline, e.Failure);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path. It is a second starting point
    /// for finding the repository when the test binary runs elsewhere.
    /// </summary>
    private static string SourceDir([CallerFilePath] string file = "") => Path.GetDirectoryName(file) ?? "";

    /// <summary>
    /// Walks up the parent folders until one contains a stubs directory, and returns null if the
    /// root is passed without a match.
    /// </summary>
    private static DirectoryInfo? RepoRoot(string start)
    {
        var dir = new DirectoryInfo(start);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir;
    }

    [Fact]
    public async Task StandIn_CountsTrial_AndExtractsPoints()
    {
        var dir = RepoRoot(AppContext.BaseDirectory) ?? RepoRoot(SourceDir());
        Assert.NotNull(dir);
        Process? py;
        try
        {
            // UseShellExecute must be false for RedirectStandardOutput, which the test needs in
            // order to read the URL line.
            py = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(dir!.FullName, "stubs", "AiGateway", "gateway.py"), "0" }, UseShellExecute = false, RedirectStandardOutput = true });
        }
        catch (System.ComponentModel.Win32Exception) { return; }
        using var proc = py!;
        try
        {
            // The script's first output line ends with its URL, so the last space-separated token
            // is taken.
            var url = (await proc.StandardOutput.ReadLineAsync())!.Split(' ')[^1];
            var client = new AiGatewayClient(url);
            // Five calls succeed with TrialLeft counting 4, 3, 2, 1, 0. The sixth call fails with
            // QuotaOut. Extraction still works afterwards, so exhausting the explain quota does
            // not block it.
            for (int i = 1; i <= 5; i++)
            {
                var r = await client.ExplainAsync(Frames, "why?");
                Assert.Equal(5 - i, r.TrialLeft);
                Assert.Contains("2 frame", r.Summary);
                Assert.Contains("why?", r.Summary);
                Assert.Contains(r.Causes, c => c.Code == "EXC");
            }
            var e = await Assert.ThrowsAsync<AiGatewayException>(() => client.ExplainAsync(Frames, null));
            Assert.Equal(AiFailure.QuotaOut, e.Failure);

            var x = await client.ExtractPointsAsync("40001 Temperature F32 °C\n40003 Pressure F32 bar\n30001 Status U16");
            Assert.Equal(1, x.SuggestedBase);
            Assert.Equal(3, x.Points.Count);
            // Lines without a scale come back with scale 1. The 30001 U16 line gets an empty order
            // and unit and read-only access.
            Assert.Equal(new AiPoint("40001", "Temperature", "F32", "ABCD", 1, "°C", "R/W"), x.Points[0]);
            Assert.Equal(new AiPoint("30001", "Status", "U16", "", 1, "", "R"), x.Points[2]);
        }
        finally { proc.Kill(); }
    }
}
