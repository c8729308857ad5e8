// Stand-in for the file-mirroring service's HTTP API, so the program and its tests run against
// this machine. It does the real work in memory: upload sessions, stored bytes, links it fetches
// itself, the key, size and mirror limits, and links that serve the stored bytes back.
// Options (all optional): --api-key --mirrors --default-mirrors --user-mirrors (comma lists)
// --max-mirrors --max-file-size-mb --username --pro
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
// The stub applies its own size limit, so the server's request limits are lifted.
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
var app = builder.Build();
var config = app.Configuration;

string apiKey = config["api-key"] ?? "test-key";
string[] Names(string key, string fallback) =>
    (config[key] ?? fallback).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var mirrors = Names("mirrors", "alpha,beta,gamma,delta");
var defaultMirrors = Names("default-mirrors", "alpha,beta");
var userMirrors = Names("user-mirrors", "");
int maxMirrors = int.Parse(config["max-mirrors"] ?? "3");
int maxFileSizeMb = int.Parse(config["max-file-size-mb"] ?? "100");
string username = config["username"] ?? "demo";
bool isPro = bool.Parse(config["pro"] ?? "false");

var sessions = new ConcurrentDictionary<string, Session>();
var files = new ConcurrentDictionary<string, Session>();
var reported = new ConcurrentBag<string>();
var fetcher = new HttpClient();

IResult Ok(object data) => Results.Json(new { status = true, data });
IResult Fail(string message, int code = 400) => Results.Json(new { status = false, message }, statusCode: code);
string Root(HttpRequest req) => $"{req.Scheme}://{req.Host}";
object Mirrors(IEnumerable<string> names) => names.Select(n => new { name = n });

// Checks the key and the session of a form post; the error answer when either is wrong.
async Task<(IFormCollection Form, Session? Session, IResult? Error)> ReadPost(HttpRequest req)
{
    var form = await req.ReadFormAsync();
    if (form["api_key"] != apiKey) return (form, null, Fail("Invalid API key.", 401));
    return sessions.TryGetValue(form["upload_id"].ToString(), out var s)
        ? (form, s, null)
        : (form, null, Fail("Unknown or finished upload session.", 404));
}

var api = app.MapGroup("/api/v1");

api.MapGet("/get_upload_info", (string? api_key, HttpRequest req) =>
{
    if (api_key != apiKey) return Fail("Invalid API key.", 401);
    string id = Guid.NewGuid().ToString("N");
    sessions[id] = new Session();
    return Ok(new
    {
        upload_id = id,
        file_upload_url = Root(req) + "/api/v1/upload_file",
        remote_upload_url = Root(req) + "/api/v1/remote_upload",
        available_mirrors = Mirrors(mirrors),
        default_mirrors = Mirrors(defaultMirrors),
        user_mirrors = Mirrors(userMirrors),
        max_mirrors = maxMirrors,
        max_file_size_mb = maxFileSizeMb,
    });
});

api.MapGet("/account_info", (string? api_key) => api_key != apiKey
    ? Fail("Invalid API key.", 401)
    : Ok(new { username, is_pro = isPro, max_mirrors = maxMirrors, max_file_size_mb = maxFileSizeMb }));

api.MapPost("/upload_file", async (HttpRequest req) =>
{
    var (form, session, error) = await ReadPost(req);
    if (error is not null) return error;
    var file = form.Files["file"];
    if (file is null) return Fail("No file was sent.");
    if (file.Length > maxFileSizeMb * 1048576L) return Fail($"File is larger than the {maxFileSizeMb} MB limit.", 413);
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    (session!.Name, session.Data) = (file.FileName, bytes.ToArray());
    return Ok(new { size = bytes.Length });
});

api.MapPost("/remote_upload", async (HttpRequest req) =>
{
    var (form, session, error) = await ReadPost(req);
    if (error is not null) return error;
    string url = form["url"].ToString();
    try
    {
        var data = await fetcher.GetByteArrayAsync(url);
        if (data.Length > maxFileSizeMb * 1048576L) return Fail($"File is larger than the {maxFileSizeMb} MB limit.", 413);
        string name = Path.GetFileName(new Uri(url).AbsolutePath);
        (session!.Name, session.Data) = (name.Length > 0 ? name : "download", data);
        return Ok(new { size = data.Length });
    }
    catch (Exception ex) when (ex is HttpRequestException or UriFormatException or InvalidOperationException)
    {
        return Fail("Could not fetch the link: " + ex.Message);
    }
});

api.MapPost("/finish_upload", async (HttpRequest req) =>
{
    var (form, session, error) = await ReadPost(req);
    if (error is not null) return error;
    if (session!.Data is null) return Fail("Nothing was uploaded in this session.");
    var chosen = form["mirrors"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
    if (chosen.Length == 0) return Fail("No mirrors were chosen.");
    var unknown = chosen.Where(m => !mirrors.Contains(m)).ToList();
    if (unknown.Count > 0) return Fail("Mirror not available: " + string.Join(", ", unknown));
    if (chosen.Length > maxMirrors) return Fail($"At most {maxMirrors} mirrors are allowed.");
    sessions.TryRemove(form["upload_id"].ToString(), out _);
    string fileId = Guid.NewGuid().ToString("N")[..10];
    session.Password = form["password"].ToString();
    files[fileId] = session;
    return Ok(new
    {
        file_id = fileId,
        full_url = $"{Root(req)}/files/{fileId}/{Uri.EscapeDataString(session.Name)}",
        short_url = $"{Root(req)}/{fileId}",
    });
});

api.MapPost("/report_tool_upload", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    if (form["api_key"] != apiKey) return Fail("Invalid API key.", 401);
    if (!files.ContainsKey(form["file_id"].ToString())) return Fail("Unknown file.", 404);
    reported.Add(form["file_id"].ToString());
    return Ok(new { reported = reported.Count });
});

// The links: a file finished with a password is served only with ?password=.
IResult Download(string id, string? password) =>
    !files.TryGetValue(id, out var f) ? Results.NotFound()
    : f.Password.Length > 0 && password != f.Password ? Results.StatusCode(403)
    : Results.File(f.Data!, "application/octet-stream", f.Name);
app.MapGet("/files/{id}/{name}", (string id, string? password) => Download(id, password));
app.MapGet("/{id}", (string id, string? password) => Download(id, password));

app.Run();

sealed class Session
{
    public string Name = "";
    public byte[]? Data;
    public string Password = "";
}
