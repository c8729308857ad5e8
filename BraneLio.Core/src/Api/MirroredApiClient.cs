/*
 * Wraps the service's HTTP calls: each public method builds a query string or a form and hands it
 * to SendAsync, which sends the request, checks the JSON envelope, throws ApiException on any
 * failure and turns the "data" object into the requested type. The upload calls take an upload id
 * and upload URLs of the kind UploadInfo carries. FinishUploadAsync returns the file id that
 * ReportToolUploadAsync takes. Local files are streamed through ProgressContent, so progress can
 * be reported for each chunk.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace BraneLio.Core.Api;

/// <summary>
/// Client of the mirroring service's HTTP API. Every answer is JSON of one shape:
/// {"status":true,"data":{...}} or {"status":false,"message":"..."}.
/// </summary>
public sealed class MirroredApiClient
{
    public const string DefaultBaseUrl = "https://www.mirrored.to/api/v1/";

    /// <summary>
    /// Snake-case naming maps JSON keys such as upload_id and max_file_size_mb onto UploadId and
    /// MaxFileSizeMb.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _http;

    /// <summary>
    /// The base is trimmed and given exactly one trailing slash. Without that slash, relative paths
    /// like "finish_upload" would replace the base's last path segment instead of following it.
    /// </summary>
    public MirroredApiClient(string? baseUrl = null)
    {
        // Large uploads run far longer than HttpClient's default timeout; Stop cancels instead.
        _http = new HttpClient
        {
            BaseAddress = new Uri((string.IsNullOrEmpty(baseUrl) ? DefaultBaseUrl : baseUrl!).TrimEnd('/') + "/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>
    /// The key is escaped because it travels in the query string.
    /// </summary>
    public Task<UploadInfo> GetUploadInfoAsync(string apiKey, CancellationToken ct) =>
        SendAsync<UploadInfo>(HttpMethod.Get, "get_upload_info?api_key=" + Uri.EscapeDataString(apiKey), null, ct);

    public Task<AccountInfo> GetAccountInfoAsync(string apiKey, CancellationToken ct) =>
        SendAsync<AccountInfo>(HttpMethod.Get, "account_info?api_key=" + Uri.EscapeDataString(apiKey), null, ct);

    /// <summary>Streams the file as multipart form data, reporting the bytes sent so far.</summary>
    public async Task UploadFileAsync(string uploadUrl, string apiKey, string uploadId, string path,
        IProgress<long>? progress, CancellationToken ct)
    {
        using var file = File.OpenRead(path);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(apiKey), "api_key" },
            { new StringContent(uploadId), "upload_id" },
            { new ProgressContent(file, progress, ct), "file", Path.GetFileName(path) },
        };
        // An absolute upload URL overrides the client's BaseAddress. The answer's data is parsed
        // as a JsonElement and dropped, so only the status check matters here.
        await SendAsync<JsonElement>(HttpMethod.Post, uploadUrl, form, ct).ConfigureAwait(false);
    }

    public Task RemoteUploadAsync(string remoteUploadUrl, string apiKey, string uploadId, string url,
        CancellationToken ct) =>
        SendAsync<JsonElement>(HttpMethod.Post, remoteUploadUrl,
            Form(("api_key", apiKey), ("upload_id", uploadId), ("url", url)), ct);

    /// <summary>
    /// The mirrors go as one comma-separated field, and a null password or e-mail is sent as an
    /// empty value.
    /// </summary>
    public Task<FinishResult> FinishUploadAsync(string apiKey, string uploadId, IEnumerable<string> mirrors,
        string? password, string? email, CancellationToken ct) =>
        SendAsync<FinishResult>(HttpMethod.Post, "finish_upload",
            Form(("api_key", apiKey), ("upload_id", uploadId), ("mirrors", string.Join(",", mirrors)),
                 ("password", password ?? ""), ("email", email ?? "")), ct);

    /// <summary>Tells the service the upload came from this tool. Best effort: never throws.</summary>
    public async Task ReportToolUploadAsync(string apiKey, string fileId)
    {
        try
        {
            await SendAsync<JsonElement>(HttpMethod.Post, "report_tool_upload",
                Form(("api_key", apiKey), ("file_id", fileId)), CancellationToken.None).ConfigureAwait(false);
        }
        catch { /* a lost report must not touch the upload */ }
    }

    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    private async Task<T> SendAsync<T>(HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status code is checked, so an error answer's message can
        // still be shown.
        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonElement root;
        try { root = JsonDocument.Parse(body).RootElement; }
        catch (JsonException) { throw new ApiException($"Unexpected answer from the server (HTTP {(int)response.StatusCode})."); }

        // Success needs all three: a JSON object, a boolean status of true (the string "true" or
        // the number 1 fails), and a 2xx HTTP code.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("status", out var status)
            || status.ValueKind != JsonValueKind.True || !response.IsSuccessStatusCode)
        {
            throw new ApiException(root.ValueKind == JsonValueKind.Object && root.TryGetProperty("message", out var m)
                ? m.ToString()
                : $"The server answered HTTP {(int)response.StatusCode}.");
        }
        // A success without "data" yields default, which is null for the model classes.
        return root.TryGetProperty("data", out var data) ? data.Deserialize<T>(Json)! : default!;
    }

    /// <summary>File content that is copied in chunks, so each chunk sent can be reported.</summary>
    private sealed class ProgressContent(Stream source, IProgress<long>? progress, CancellationToken ct) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // Each read is written at once and the running total is reported. Chunks hold at most
            // 81920 bytes, so a 200 MB file gives at least 2560 reports.
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                sent += read;
                progress?.Report(sent);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Returning the stream's length lets the request carry a Content-Length header rather
            // than use chunked transfer encoding.
            length = source.Length;
            return true;
        }
    }
}
