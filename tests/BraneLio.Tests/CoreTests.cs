using System.Net.Http;
using System.Text.Json;
using BraneLio.Core.Api;
using BraneLio.Core.Models;
using BraneLio.Core.Services;

namespace BraneLio.Tests;

[Collection("stub")]
public sealed class CoreTests(StubServer stub)
{
    /// <summary>
    /// When a list is given, every Log message is appended under a lock on that list, so messages
    /// raised from parallel uploads cannot corrupt it.
    /// </summary>
    private UploadManager NewManager(List<string>? log = null)
    {
        var manager = new UploadManager(new MirroredApiClient(stub.ApiUrl), new SplitterService());
        if (log is not null) manager.Log += m => { lock (log) log.Add(m); };
        return manager;
    }

    /// <summary>
    /// Two mirrors, to stay within the fixture's cap of 2, and two uploads at a time.
    /// </summary>
    private static UploadOptions Options(string key = StubServer.Key) =>
        new() { ApiKey = key, Mirrors = ["alpha", "beta"], MaxParallel = 2 };

    [Fact]
    public async Task Upload_run_completes_files_and_links_and_fails_a_missing_file()
    {
        // File a is 200,000 bytes and file b is 10 bytes.
        string a = StubServer.NewFile(200_000), b = StubServer.NewFile(10);
        string gone = StubServer.NewFile(10);
        var items = new[] { UploadItem.FromFile(a), UploadItem.FromFile(b), UploadItem.FromFile(gone), UploadItem.FromUrl(stub.SeedLink) };
        // The file is deleted only after FromFile has built the item, so the item is queued but
        // its file is missing when the run reaches it.
        File.Delete(gone);

        await NewManager().RunAsync(items, Options(), CancellationToken.None);

        // The missing file fails on its own; the other three items, including the link, still
        // complete.
        Assert.All(new[] { items[0], items[1], items[3] }, i => Assert.Equal(UploadStatus.Completed, i.Status));
        Assert.All(new[] { items[0], items[1], items[3] }, i => Assert.True(i.HasLinks && i.FileId.Length > 0));
        Assert.Equal(UploadStatus.Failed, items[2].Status);
        Assert.Equal("The file no longer exists or was moved.", items[2].Error);
        using var http = new HttpClient();
        // The short link serves exactly the bytes on disk, and the remote item serves the seed
        // bytes that the stub fetched from its own link.
        Assert.Equal(File.ReadAllBytes(a), await http.GetByteArrayAsync(items[0].ShortUrl));
        Assert.Equal(stub.SeedBytes, await http.GetByteArrayAsync(items[3].FullUrl));
    }

    [Fact]
    public async Task Split_run_uploads_the_parts_and_deletes_them()
    {
        // The file is 2,500,000 bytes against a MaxFileSizeMb of 1 (1,048,576 bytes). The expected
        // 3 parts match ceiling(2,500,000 / 1,048,576) = 3, so here the file limit, not
        // SplitSizeMb 1024, sets the part size.
        var item = UploadItem.FromFile(StubServer.NewFile(2_500_000));
        var parts = new List<UploadItem>();
        var manager = NewManager();
        manager.ItemAdded += parts.Add;
        var opts = Options();
        (opts.SplitEnabled, opts.SplitSizeMb, opts.MaxFileSizeMb) = (true, 1024, 1);
        (opts.SevenZipPath, opts.ArchivePassword) = ("/usr/bin/7za", "secret");

        await manager.RunAsync([item], opts, CancellationToken.None);

        // The source item ends as Split, and only the parts reported through ItemAdded are
        // uploaded.
        Assert.Equal(UploadStatus.Split, item.Status);
        Assert.Equal(3, parts.Count);
        Assert.All(parts, p => Assert.Equal(UploadStatus.Completed, p.Status));
        Assert.Equal(["Part 1 of 3", "Part 2 of 3", "Part 3 of 3"], parts.Select(p => p.PartLabel));
        // The folder that held the parts must be gone after the run.
        Assert.False(Directory.Exists(Path.GetDirectoryName(parts[0].LocalPath)));
    }

    [Fact]
    public async Task Splitter_failure_removes_its_folder_and_reports_7zip_output()
    {
        // The BraneLio-* temp folders are counted first, so an equal count afterwards shows that
        // the failed split removed the folder it made. The nonexistent source file is what makes
        // 7-Zip fail.
        var before = Directory.GetDirectories(Path.GetTempPath(), "BraneLio-*").Length;
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new SplitterService().SplitAsync(
            "/usr/bin/7za", "/nonexistent/file.bin", 10, null, "7z", null, CancellationToken.None));
        Assert.StartsWith("7-Zip failed: ", error.Message);
        Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "BraneLio-*").Length);
    }

    [Fact]
    public async Task Stopping_a_run_cancels_what_has_not_finished()
    {
        // The token is cancelled the first time an item reaches Preparing. With MaxParallel 1 the
        // second item has not started by then, yet both must end as Cancelled.
        var items = new[] { UploadItem.FromFile(StubServer.NewFile(10)), UploadItem.FromFile(StubServer.NewFile(10)) };
        using var cts = new CancellationTokenSource();
        var manager = NewManager();
        manager.ItemChanged += i => { if (i.Status == UploadStatus.Preparing) cts.Cancel(); };
        var opts = Options();
        opts.MaxParallel = 1;

        await manager.RunAsync(items, opts, cts.Token);

        Assert.All(items, i => Assert.Equal(UploadStatus.Cancelled, i.Status));
    }

    [Fact]
    public async Task Run_rules_mirrors_size_limit_and_key()
    {
        var log = new List<string>();
        var opts = Options();
        // The stub rejects a finish with any name outside its list (compared case-sensitively, so
        // "Gamma" and "zeta" are unknown) or with more than 2 mirrors. A Completed status
        // therefore shows that the manager trimmed the list itself.
        opts.Mirrors = ["zeta", "Gamma", "alpha", "beta"];
        var capped = UploadItem.FromFile(StubServer.NewFile(10));
        await NewManager(log).RunAsync([capped], opts, CancellationToken.None);
        Assert.Equal(UploadStatus.Completed, capped.Status);
        Assert.Contains("Only 2 mirrors allowed per upload; using the first 2 selected.", log);

        var statuses = new List<UploadStatus>();
        // A 6 MiB file against the 5 MB limit. The expected text differs from the stub's own "than
        // the 5 MB limit", and no Uploading status is seen, so the check happens in the client
        // before any bytes are sent.
        var big = UploadItem.FromFile(StubServer.NewFile(6 * 1048576));
        var manager = NewManager();
        manager.ItemChanged += i => statuses.Add(i.Status);
        await manager.RunAsync([big], Options(), CancellationToken.None);
        Assert.Equal(UploadStatus.Failed, big.Status);
        Assert.StartsWith("File is larger than your 5 MB limit.", big.Error);
        Assert.DoesNotContain(UploadStatus.Uploading, statuses);

        var wrongKey = UploadItem.FromFile(StubServer.NewFile(10));
        // The stub's 401 message reaches the item's Error unchanged.
        await NewManager().RunAsync([wrongKey], Options("wrong"), CancellationToken.None);
        Assert.Equal("Invalid API key.", wrongKey.Error);
    }

    [Fact]
    public void Settings_keep_every_option_and_store_secrets_protected_only()
    {
        // A fresh folder under temp, so no earlier settings file is picked up.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        var service = new SettingsService(new DpapiSecretProtector(), path);
        var s = service.Settings;
        (service.ApiKey, service.LinkPassword, service.ArchivePassword) = ("key-123", "link-pw", "zip-pw");
        (s.SelectedMirrors, s.PasswordProtectLinks, s.SplitEnabled, s.SplitSizeMb) = (["beta"], true, true, 50);
        (s.ArchiveFormat, s.SevenZipPath, s.MaxParallelUploads, s.NotifyEmail) = ("zip", "/usr/bin/7za", 4, "a@b.c");
        (s.AfterQueueAction, s.MinimizeToTray, s.ShowNotifications, s.CachedMaxFileSizeMb) = (AfterQueueActions.Sleep, false, false, 7);
        (s.WindowX, s.WindowY, s.WindowWidth, s.WindowHeight, s.WindowMaximized) = (1, 2, 900, 600, true);
        // Every option and secret is set above before this single save.
        service.Save();

        var loaded = new SettingsService(new DpapiSecretProtector(), path);
        // Comparing the serialized JSON checks every setting at once, including ones added later.
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(loaded.Settings));
        // The secrets must not appear as plain text in the file; they are stored only through the
        // DpapiSecretProtector.
        string text = File.ReadAllText(path);
        Assert.DoesNotContain("key-123", text);
        Assert.DoesNotContain("link-pw", text);
        Assert.DoesNotContain("zip-pw", text);
        // BuildOptions returns the decrypted secrets and carries CachedMaxFileSizeMb 7 into
        // MaxFileSizeMb.
        var opts = loaded.BuildOptions();
        Assert.Equal(("key-123", "link-pw", "zip-pw", 7), (opts.ApiKey, opts.LinkPassword, opts.ArchivePassword, opts.MaxFileSizeMb));

        // A corrupt file must load as default settings instead of throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(new SettingsService(new DpapiSecretProtector(), path).Settings));
    }
}
