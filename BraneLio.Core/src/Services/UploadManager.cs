/*
 * Runs an upload queue. RunAsync puts unfinished items into an unbounded channel that 1 to 10
 * worker tasks read, and each worker calls ProcessAsync on every item it takes. ProcessAsync
 * either splits a local file that exceeds the effective volume size and feeds the parts back
 * through the same channel, or hands the item to UploadOneAsync. UploadOneAsync gets a session
 * whose id has not been seen before, filters the mirrors, sends the bytes or the remote URL, then
 * finishes the upload. A shared outstanding counter is raised for each added part and lowered
 * after each processed item, and it completes the channel when it reaches zero. Item changes are
 * raised as events, often from worker threads.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading.Channels;
using BraneLio.Core.Api;
using BraneLio.Core.Models;

namespace BraneLio.Core.Services;

/// <summary>
/// Runs the upload queue with a configurable number of parallel workers.
/// For each item it fetches a fresh upload session, splits oversized local files (when
/// enabled), uploads the parts (or a remote URL), then starts the mirrors.
/// Split parts and newly added files are added to the queue while the run is in progress.
/// </summary>
public sealed class UploadManager
{
    /// <summary>
    /// One MiB as a long, so a product such as 4096 * OneMb is computed in 64 bits and does not
    /// overflow int.
    /// </summary>
    private const long OneMb = 1048576L;

    private readonly MirroredApiClient _api;
    private readonly SplitterService _splitter;

    public event Action<UploadItem>? ItemChanged;
    public event Action<UploadItem>? ItemAdded;
    public event Action<string>? Log;
    public event Action<UploadInfo>? UploadInfoReceived;

    // Upload-session ids seen this run; a repeated id is refetched.
    private readonly HashSet<string> _seenUploadIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _seenUploadIds because workers fetch sessions concurrently. The set is never cleared,
    /// so ids stay rejected across later RunAsync calls on the same instance.
    /// </summary>
    private readonly object _seenLock = new();

    public UploadManager(MirroredApiClient api, SplitterService splitter)
    {
        _api = api;
        _splitter = splitter;
    }

    /// <summary>Processes all eligible items until the queue is empty or cancelled.</summary>
    public async Task RunAsync(IEnumerable<UploadItem> items, UploadOptions opts, CancellationToken ct)
    {
        // Finished items are skipped; an empty queue returns before any log message or event.
        var queue = new List<UploadItem>(items.Where(i => !i.IsFinished));
        if (queue.Count == 0) return;

        // Unbounded channel is both the work queue and the completion counter below.
        var channel = Channel.CreateUnbounded<UploadItem>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false,
        });
        // Holds the originals plus every part added later, so the finally block can mark
        // leftovers. It is locked because enqueuePart runs on worker threads.
        var tracked = new List<UploadItem>(queue);
        var trackedLock = new object();
        // Counts items written to the channel but not yet fully processed. For example, 3 items
        // where one splits into 2 parts go to 5, and the count reaches 0 only after all 5
        // ProcessAsync calls return.
        int outstanding = queue.Count;

        foreach (var item in queue) channel.Writer.TryWrite(item);

        // Clamped here as well, because opts does not pass through AppSettings.Normalize.
        int parallel = Math.Clamp(opts.MaxParallel, 1, 10);
        Emit($"Starting {queue.Count} upload(s) with {parallel} parallel worker(s). " +
             $"Mirrors: {string.Join(", ", opts.Mirrors)}");

        // Called (possibly from a worker thread) when splitting produces new queue entries.
        Action<UploadItem> enqueuePart = part =>
        {
            lock (trackedLock) tracked.Add(part);
            // This runs inside the splitting item's ProcessAsync, before that item's own
            // decrement, so the count cannot reach zero while its parts are still pending.
            Interlocked.Increment(ref outstanding);
            ItemAdded?.Invoke(part);
            channel.Writer.TryWrite(part);   // unbounded -> always succeeds
        };

        var workers = new Task[parallel];
        for (int w = 0; w < parallel; w++)
            workers[w] = Task.Run(workerAsync);

        try
        {
            // On cancellation each worker catches the OperationCanceledException itself, so
            // WhenAll normally completes without throwing.
            await Task.WhenAll(workers).ConfigureAwait(false);
        }
        finally
        {
            // Completes the writer if no worker has done so yet, such as after cancellation; if it
            // is already completed this call changes nothing.
            channel.Writer.TryComplete();

            // Anything that never got picked up (e.g. cancelled) gets a terminal state.
            List<UploadItem> snapshot;
            lock (trackedLock) snapshot = tracked.ToList();
            foreach (var item in snapshot)
            {
                // Items still not finished here, for example ones left queued when cancellation
                // stopped the workers, get the Cancelled state.
                if (item.IsFinished) continue;
                item.Status = UploadStatus.Cancelled;
                item.StatusText = "Cancelled";
                item.SpeedBytesPerSec = 0;
                ItemChanged?.Invoke(item);
            }
        }

        Emit(ct.IsCancellationRequested ? "Upload run cancelled." : "Upload run finished.");

        async Task workerAsync()
        {
            try
            {
                // The loop ends when the channel is completed and drained, or throws when ct is
                // cancelled.
                await foreach (var item in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                {
                    try
                    {
                        await ProcessAsync(item, opts, ct, enqueuePart).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The decrement sits in finally, so failed and cancelled items also count
                        // down. The worker that reaches zero completes the writer, which ends
                        // every worker's loop.
                        if (Interlocked.Decrement(ref outstanding) == 0)
                            channel.Writer.TryComplete();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the worker; leftovers are marked after all workers stop.
            }
        }
    }

    private async Task ProcessAsync(UploadItem item, UploadOptions opts, CancellationToken ct,
        Action<UploadItem> enqueuePart)
    {
        try
        {
            // An item pulled after cancellation goes straight to Cancelled without a session
            // request.
            ct.ThrowIfCancellationRequested();

            // Remote items are never split, and the size check runs only when splitting is
            // enabled.
            bool needsSplit = !item.IsRemote && opts.SplitEnabled && NeedsSplit(item, opts);
            if (needsSplit)
            {
                await SplitAsync(item, opts, ct, enqueuePart).ConfigureAwait(false);
                // Parts complete the upload themselves; the original file is never sent.
                return;
            }

            await UploadOneAsync(item, opts, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Every exception is handled here, so one bad item never stops its worker or the run.
            item.Status = UploadStatus.Cancelled;
            item.StatusText = "Cancelled";
            ItemChanged?.Invoke(item);
        }
        catch (ApiException ex)
        {
            Fail(item, ex.Message);
        }
        catch (Exception ex)
        {
            Fail(item, ex.Message);
        }
        finally
        {
            // Only completed items are cleaned up, so a failed split part stays on disk; the
            // missing-part message in UploadOneAsync covers the case where it has vanished.
            if (item.Status == UploadStatus.Completed)
                CleanupTemp(item);
        }
    }

    private static bool NeedsSplit(UploadItem item, UploadOptions opts)
    {
        int volumeMb = EffectiveVolumeMb(opts);
        // With 1024 MB the limit is 1,073,741,824 bytes. A file of exactly that size is not split;
        // one byte more is.
        return item.SizeBytes > volumeMb * OneMb;
    }

    private static int EffectiveVolumeMb(UploadOptions opts)
    {
        // Examples: SplitSizeMb 5 becomes 10; SplitSizeMb 2000 with MaxFileSizeMb 500 becomes 500;
        // MaxFileSizeMb 0 applies no cap. A cap below 10 can bring the result under 10.
        int volumeMb = Math.Max(10, opts.SplitSizeMb);
        // Never exceed the account's per-file limit.
        if (opts.MaxFileSizeMb > 0 && volumeMb > opts.MaxFileSizeMb)
            volumeMb = opts.MaxFileSizeMb;
        return volumeMb;
    }

    private async Task SplitAsync(UploadItem item, UploadOptions opts, CancellationToken ct,
        Action<UploadItem> enqueuePart)
    {
        // When 7-Zip is missing, the InvalidOperationException reaches ProcessAsync and the item
        // fails with this message.
        string sevenZip = SplitterService.FindSevenZip(opts.SevenZipPath)
            ?? throw new InvalidOperationException(
                "7-Zip not found. Place 7za.exe next to the application or install 7-Zip, then set its path in Settings.");
        int volumeMb = EffectiveVolumeMb(opts);
        if (volumeMb != opts.SplitSizeMb)
            Emit($"Split size clamped to {volumeMb} MB (your account's maximum file size).");

        item.Status = UploadStatus.Splitting;
        item.StatusText = $"Splitting into {volumeMb} MB parts…";
        ItemChanged?.Invoke(item);

        var result = await _splitter.SplitAsync(
            sevenZip, item.LocalPath, volumeMb, opts.ArchivePassword, opts.ArchiveFormat,
            Emit, ct).ConfigureAwait(false);

        // The original item ends as Split, not Completed, so CleanupTemp never runs for it.
        item.Status = UploadStatus.Split;
        item.StatusText = $"Split into {result.PartPaths.Count} parts";
        item.ProgressPercent = 100;
        ItemChanged?.Invoke(item);

        int partIndex = 0;
        foreach (var part in result.PartPaths)
        {
            partIndex++;
            // Each part is a new item marked as a temp file, so CleanupTemp deletes it once its
            // upload completes. ParentId links it to the original.
            var partItem = UploadItem.FromFile(part);
            partItem.ParentId = item.Id;
            partItem.IsTempFile = true;
            partItem.PartLabel = $"Part {partIndex} of {result.PartPaths.Count}";
            partItem.StatusText = partItem.PartLabel;
            enqueuePart(partItem);
        }
    }

    private async Task UploadOneAsync(UploadItem item, UploadOptions opts, CancellationToken ct)
    {
        // 1) Fresh session only when a worker actually pulls this item.
        item.Status = UploadStatus.Preparing;
        item.StatusText = "Requesting upload session…";
        item.ProgressPercent = 0;
        ItemChanged?.Invoke(item);

        // A session is requested only when a worker picks up the item, never in advance.
        var info = await GetFreshUploadInfoAsync(opts.ApiKey, ct).ConfigureAwait(false);
        // Subscribers receive the info from every fresh session, once per uploaded item.
        UploadInfoReceived?.Invoke(info);

        // The file check runs after the session is fetched, so a missing file still uses up one
        // session id.
        if (!item.IsRemote && !File.Exists(item.LocalPath))
            throw new FileNotFoundException(
                item.IsTempFile
                    ? "This split part no longer exists on disk. Remove the original file from the queue and add it again."
                    : "The file no longer exists or was moved.");

        // 2) Resolve the mirror list against what this account can use.
        var allowed = new HashSet<string>(info.AvailableMirrors.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
        // Keeps selected names that the server lists, matched case-insensitively, then lowercases
        // them and removes duplicates in selection order. For example, ["A","b","x"] with a and b
        // available gives ["a","b"].
        var mirrors = opts.Mirrors
            .Where(allowed.Contains)
            .Select(m => m.ToLowerInvariant())
            .Distinct()
            .ToList();
        if (mirrors.Count == 0)
            throw new ApiException(
                "None of your selected mirrors are currently available. Open Settings and choose mirrors.");
        // MaxMirrors 0 means no limit. Otherwise the earliest selected mirrors are kept.
        if (info.MaxMirrors > 0 && mirrors.Count > info.MaxMirrors)
        {
            Emit($"Only {info.MaxMirrors} mirrors allowed per upload; using the first {info.MaxMirrors} selected.");
            mirrors = mirrors.Take(info.MaxMirrors).ToList();
        }

        // 3) Upload the bytes / URL.
        if (!item.IsRemote)
        {
            // A cap of 0 means no limit; the product is computed in long.
            long cap = info.MaxFileSizeMb > 0 ? info.MaxFileSizeMb * OneMb : 0;
            if (cap > 0 && item.SizeBytes > cap)
                throw new ApiException(
                    $"File is larger than your {info.MaxFileSizeMb} MB limit. Enable splitting in Settings.");

            item.Status = UploadStatus.Uploading;
            item.StatusText = "Uploading…";
            ItemChanged?.Invoke(item);

            var progress = new ThrottledProgress(item, ItemChanged);
            await _api.UploadFileAsync(info.FileUploadUrl, opts.ApiKey, info.UploadId,
                item.LocalPath, progress, ct).ConfigureAwait(false);
            // Finish forces 100% because throttling may have dropped the last progress report.
            progress.Finish();
        }
        else
        {
            item.Status = UploadStatus.Uploading;
            item.StatusText = "Server is fetching the URL…";
            ItemChanged?.Invoke(item);

            await _api.RemoteUploadAsync(info.RemoteUploadUrl, opts.ApiKey, info.UploadId,
                item.RemoteUrl!, ct).ConfigureAwait(false);
            // Remote fetches report no byte progress, so the percentage jumps to 100 once the call
            // returns.
            item.ProgressPercent = 100;
        }

        // 4) Start the mirrors.
        item.Status = UploadStatus.Mirroring;
        item.StatusText = "Starting mirrors…";
        item.SpeedBytesPerSec = 0;
        ItemChanged?.Invoke(item);

        var finish = await _api.FinishUploadAsync(
            opts.ApiKey, info.UploadId, mirrors, opts.LinkPassword, opts.NotifyEmail, ct).ConfigureAwait(false);

        item.FileId = finish.FileId;
        item.FullUrl = finish.FullUrl;
        item.ShortUrl = finish.ShortUrl;

        item.Status = UploadStatus.Completed;
        item.StatusText = "Done";
        item.ProgressPercent = 100;
        ItemChanged?.Invoke(item);
        Emit($"Uploaded \"{item.DisplayName}\" → {finish.ShortUrl}");

        // Report the upload (fire-and-forget; never blocks the upload flow).
        string reportId = !string.IsNullOrEmpty(finish.FileId) ? finish.FileId : FileIdFromShortUrl(finish.ShortUrl);
        // The task is discarded without awaiting, so its exceptions are not observed here.
        // reportId is empty when there is neither a file id nor an absolute short URL.
        _ = _api.ReportToolUploadAsync(opts.ApiKey, reportId);
    }

    /// <summary>Last path segment of a short URL, used when the finish result omits the file id.</summary>
    private static string FileIdFromShortUrl(string shortUrl)
    {
        // A relative or malformed URL yields "". Otherwise the path is returned without its outer
        // slashes; for example, path /abc/ gives abc.
        if (!Uri.TryCreate(shortUrl, UriKind.Absolute, out var u)) return "";
        return u.AbsolutePath.Trim('/');
    }

    /// <summary>
    /// Fetches a new session and rejects ids the server already issued this run.
    /// </summary>
    private async Task<UploadInfo> GetFreshUploadInfoAsync(string apiKey, CancellationToken ct)
    {
        // Allows up to 5 fetches, meaning 4 retries; the log shows them as 1/4 through 4/4.
        const int attempts = 5;
        for (int attempt = 1; ; attempt++)
        {
            var info = await _api.GetUploadInfoAsync(apiKey, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(info.UploadId))
                throw new ApiException("The server did not return an upload session id.");

            bool fresh;
            // Add returns false for an id already seen. An id stays recorded even if its upload
            // later fails.
            lock (_seenLock) fresh = _seenUploadIds.Add(info.UploadId);
            if (fresh) return info;

            if (attempt >= attempts)
                throw new ApiException(
                    "The server keeps returning an upload session id that is already in use. " +
                    "Try fewer parallel uploads.");

            Emit($"Server returned a duplicate upload session; retrying ({attempt}/{attempts - 1})…");
            // Waits 1100 to 1499 ms; the random part spreads out retries from parallel workers.
            // Cancellation during the wait throws and marks the item Cancelled.
            await Task.Delay(TimeSpan.FromMilliseconds(1100 + Random.Shared.Next(0, 400)), ct)
                .ConfigureAwait(false);
        }
    }

    private void Fail(UploadItem item, string message)
    {
        item.Status = UploadStatus.Failed;
        item.Error = message;
        // Long messages are cut to 120 characters plus an ellipsis for display; the full text
        // stays in Error and the log.
        item.StatusText = message.Length > 120 ? message[..120] + "…" : message;
        item.SpeedBytesPerSec = 0;
        ItemChanged?.Invoke(item);
        Emit($"FAILED \"{item.DisplayName}\": {message}");
    }

    public static void CleanupTemp(UploadItem item)
    {
        // Files not marked as temp are never deleted.
        if (!item.IsTempFile || string.IsNullOrEmpty(item.LocalPath)) return;
        SplitterService.TryDeleteFile(item.LocalPath);
        // Remove the now-empty temp folder the splitter created.
        try
        {
            string? dir = Path.GetDirectoryName(item.LocalPath);
            // The folder is removed only once it is empty, so in practice the last completed part
            // removes it. Any failure here is ignored.
            if (dir is not null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch { /* ignore */ }
    }

    private void Emit(string msg) => Log?.Invoke(msg);

    public static string FormatBytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int u = 0;
        // For example, 1536 gives "1.5 KB", values under 1024 show as whole bytes, and TB is the
        // largest unit.
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        return u == 0 ? $"{bytes:0} {units[u]}" : $"{bytes:0.0} {units[u]}";
    }

    /// <summary>Converts HttpClient progress byte counts into speed + percent for the UI.</summary>
    private sealed class ThrottledProgress : IProgress<long>
    {
        private readonly UploadItem _item;
        private readonly Action<UploadItem>? _changed;
        /// <summary>
        /// The last emitted byte count and time, so speed is averaged over the gap since the
        /// previous emitted sample rather than the previous raw report.
        /// </summary>
        private long _lastBytes;
        private long _lastTicks;
        private long _lastEmitTicks;
        private readonly Stopwatch _sw = Stopwatch.StartNew();

        public ThrottledProgress(UploadItem item, Action<UploadItem>? changed)
        {
            _item = item;
            _changed = changed;
        }

        public void Report(long bytesSent)
        {
            long now = _sw.ElapsedTicks;
            // Throttle UI updates to ~5/s.
            if (now - _lastEmitTicks < Stopwatch.Frequency / 5) return;

            // For example, 1,000,000 bytes over 0.25 s gives a speed of 4,000,000 B/s.
            double seconds = (now - _lastTicks) / (double)Stopwatch.Frequency;
            if (seconds > 0)
                _item.SpeedBytesPerSec = (bytesSent - _lastBytes) / seconds;

            // A size of zero shows 0%, and overshooting byte counts are capped at 100%.
            _item.ProgressPercent = _item.SizeBytes > 0
                ? Math.Min(100.0, bytesSent * 100.0 / _item.SizeBytes)
                : 0;
            _item.StatusText = $"Uploading… {Format(bytesSent)} / {Format(_item.SizeBytes)}";

            _lastBytes = bytesSent;
            _lastTicks = now;
            _lastEmitTicks = now;
            _changed?.Invoke(_item);
        }

        public void Finish()
        {
            _item.ProgressPercent = 100;
            _item.SpeedBytesPerSec = 0;
            _item.StatusText = "Upload complete";
            _changed?.Invoke(_item);
        }

        private static string Format(long bytes) => UploadManager.FormatBytes(bytes);
    }

}
