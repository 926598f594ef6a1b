/*
 * HTTP client for an AI gateway that explains captured frames and extracts register points from
 * text. Each public call posts a JSON body to a path under the configured base URL and reads the
 * JSON reply into a record. It then replaces null strings and lists in that record with empty
 * ones. Network, HTTP-status, timeout and parse failures come out as AiGatewayException tagged
 * Offline or QuotaOut, while the caller's own cancellation passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Fieldbench.Core.Ai;

public sealed record AiFrame(string Time, string Direction, string Hex, string? Summary, string Status);
public sealed record AiCause(string Code, string Label, string ValueText, double Fraction);
public sealed record AiCheck(string Code, string Label, string ValueText);
public sealed record AiNote(string Field, string Text);
public sealed record AiExplanation(string Model, string Summary, IReadOnlyList<AiCause> Causes, IReadOnlyList<AiCheck> Checks, IReadOnlyList<AiNote> Notes, int TrialLeft);
public sealed record AiPoint(string Address, string Name, string Type, string Order, double Scale, string Unit, string Access);
public sealed record AiExtraction(string Model, int SuggestedBase, IReadOnlyList<AiPoint> Points, int TrialLeft);

/// <summary>
/// QuotaOut is used only for an HTTP 429 reply; every other failure, including having no gateway
/// configured, is Offline.
/// </summary>
public enum AiFailure { Offline, QuotaOut }

public sealed class AiGatewayException : Exception
{
    public AiFailure Failure { get; }

    public AiGatewayException(AiFailure failure, string message, Exception? inner = null) : base(message, inner) => Failure = failure;
}

public sealed class AiGatewayClient
{
    public const string EnvironmentVariable = "FIELDBENCH_AI_GATEWAY";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The shared client has no timeout of its own; the per-request limit comes from the linked
    /// token in PostAsync.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private readonly Uri? _base;
    private readonly HttpClient _http;

    public AiGatewayClient(string? baseUrl, HttpClient? http = null)
    {
        _http = http ?? SharedHttp;
        // Only an absolute http or https URL is accepted; anything else leaves _base null, and
        // every call then fails as Offline. Trailing slashes are cut to exactly one, so a base
        // ending in /api// becomes /api/ and v1/explain resolves beneath it instead of replacing
        // the last segment.
        if (!string.IsNullOrWhiteSpace(baseUrl) && Uri.TryCreate(baseUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            _base = uri;
    }

    public static AiGatewayClient FromEnvironment() => new(Environment.GetEnvironmentVariable(EnvironmentVariable));

    public async Task<AiExplanation> ExplainAsync(IReadOnlyList<AiFrame> frames, string? question, CancellationToken ct = default)
    {
        var r = await PostAsync<AiExplanation>("v1/explain", new { frames, question }, ct).ConfigureAwait(false);
        // System.Text.Json can leave reference properties null despite the non-nullable record
        // types, so missing values are filled in here.
        return r with
        {
            Model = r.Model ?? "",
            Summary = r.Summary ?? "",
            Causes = r.Causes ?? Array.Empty<AiCause>(),
            Checks = r.Checks ?? Array.Empty<AiCheck>(),
            Notes = r.Notes ?? Array.Empty<AiNote>(),
        };
    }

    public async Task<AiExtraction> ExtractPointsAsync(string text, CancellationToken ct = default)
    {
        var r = await PostAsync<AiExtraction>("v1/extract", new { text }, ct).ConfigureAwait(false);
        return r with { Model = r.Model ?? "", Points = r.Points ?? Array.Empty<AiPoint>() };
    }

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken ct) where T : class
    {
        if (_base == null)
            throw new AiGatewayException(AiFailure.Offline, "No AI gateway is configured (" + EnvironmentVariable + ").");
        // The linked source cancels when either the caller's token fires or the 10-second timeout
        // elapses.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Json));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            using var resp = await _http.PostAsync(new Uri(_base, path), content, cts.Token).ConfigureAwait(false);
            // 429 is tested before the generic status check so a used-up quota is reported as
            // QuotaOut rather than Offline.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                throw new AiGatewayException(AiFailure.QuotaOut, "The AI gateway refused the request: trial quota used up.");
            if (!resp.IsSuccessStatusCode)
                throw new AiGatewayException(AiFailure.Offline, $"The AI gateway answered HTTP {(int)resp.StatusCode}.");
            // A JSON null body deserializes to null and is reported as Offline.
            return await resp.Content.ReadFromJsonAsync<T>(Json, cts.Token).ConfigureAwait(false)
                ?? throw new AiGatewayException(AiFailure.Offline, "The AI gateway sent an empty reply.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only when the caller's own token fired does the cancellation propagate; one caused
            // by the timeout alone falls to the next handler and becomes Offline.
            throw;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException or NotSupportedException or System.IO.IOException)
        {
            throw new AiGatewayException(AiFailure.Offline, "The AI gateway could not be reached or sent an unreadable reply.", e);
        }
    }
}
