using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BraneLio.Core.Api;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraneLio.Tests;

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubServer>;

/// <summary>Starts the upload-service stand-in on a free loopback port and uploads one seed file to it.</summary>
public sealed class StubServer : IDisposable
{
    public const string Key = "test-key";
    private readonly Process _process;

    public StubServer()
    {
        // Binding to port 0 lets the operating system choose a free port, and the listener is
        // stopped so the stub can bind to that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BraneLio.slnx"))) root = Path.GetDirectoryName(root)!;
        // The stub must already be built in Debug for net10.0.
        string dll = Path.Combine(root, "stubs", "MirroredStub", "bin", "Debug", "net10.0", "MirroredStub.dll");
        // These limits (2 mirrors, 5 MB per file) are the values the tests assert.
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{dll}\" --urls http://127.0.0.1:{port} --api-key {Key} --mirrors alpha,beta,gamma --max-mirrors 2 --max-file-size-mb 5")
            { UseShellExecute = false })!;
        ApiUrl = $"http://127.0.0.1:{port}/api/v1/";

        var api = new MirroredApiClient(ApiUrl);
        UploadInfo info;
        // Retries every 200 ms, up to 150 times (about 30 s), while the process is alive. The
        // filter lets the exception escape on the 151st failure or once the stub has exited.
        for (int attempt = 0; ; attempt++)
        {
            try { info = api.GetUploadInfoAsync(Key, default).GetAwaiter().GetResult(); break; }
            catch (Exception) when (attempt < 150 && !_process.HasExited) { Thread.Sleep(200); }
        }
        string seed = NewFile(3000);
        SeedBytes = File.ReadAllBytes(seed);
        api.UploadFileAsync(info.FileUploadUrl, Key, info.UploadId, seed, null, default).GetAwaiter().GetResult();
        // Finishing with an empty password leaves the seed link open to plain GET requests.
        SeedLink = api.FinishUploadAsync(Key, info.UploadId, ["alpha"], "", "", default).GetAwaiter().GetResult().ShortUrl;
    }

    public string ApiUrl { get; }
    /// <summary>A link the stand-in serves, for remote uploads.</summary>
    public string SeedLink { get; }
    public byte[] SeedBytes { get; }

    public static string NewFile(long size)
    {
        // A unique name under temp for each call; these files are not deleted here.
        string path = Path.Combine(Path.GetTempPath(), "branelio-test-" + Guid.NewGuid().ToString("N") + ".bin");
        var bytes = new byte[size];
        new Random().NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose()
    {
        // Kill throws when the process has already exited, so that error is swallowed.
        try { _process.Kill(); } catch { /* already gone */ }
    }
}
