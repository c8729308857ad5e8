namespace BraneLio.Core.Models;

public enum UploadStatus
{
    Queued,
    Preparing,
    Splitting,
    Uploading,
    Mirroring,
    Completed,
    Failed,
    Split,
    Cancelled
}

/// <summary>One queue entry: a local file, a split part of one, or a link the server fetches.</summary>
public sealed class UploadItem
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>Id of the item this part was split from; null for items the user added.</summary>
    public string? ParentId { get; set; }
    public string LocalPath { get; private set; } = "";
    public string? RemoteUrl { get; private set; }
    public bool IsRemote => RemoteUrl is not null;
    public string DisplayName { get; private set; } = "";
    public long SizeBytes { get; private set; }
    /// <summary>Split parts live in a temp folder and are deleted once uploaded or removed.</summary>
    public bool IsTempFile { get; set; }
    public string? PartLabel { get; set; }

    public UploadStatus Status { get; set; } = UploadStatus.Queued;
    public string StatusText { get; set; } = "Queued";
    public double ProgressPercent { get; set; }
    public double SpeedBytesPerSec { get; set; }
    public string? Error { get; set; }

    public string FileId { get; set; } = "";
    public string FullUrl { get; set; } = "";
    public string ShortUrl { get; set; } = "";

    public bool IsFinished => Status is UploadStatus.Completed or UploadStatus.Failed or UploadStatus.Split;
    public bool HasLinks => !string.IsNullOrEmpty(FullUrl) || !string.IsNullOrEmpty(ShortUrl);

    public static UploadItem FromFile(string path) => new()
    {
        LocalPath = path,
        DisplayName = Path.GetFileName(path),
        SizeBytes = new FileInfo(path).Length,
    };

    public static UploadItem FromUrl(string url) => new() { RemoteUrl = url, DisplayName = url };
}

/// <summary>Everything one upload run needs, taken from the settings when the run starts.</summary>
public sealed class UploadOptions
{
    public string ApiKey { get; set; } = "";
    public List<string> Mirrors { get; set; } = new();
    public int MaxParallel { get; set; } = 2;
    public string LinkPassword { get; set; } = "";
    public string NotifyEmail { get; set; } = "";
    /// <summary>The account's per-file limit; 0 means unknown.</summary>
    public int MaxFileSizeMb { get; set; }

    public bool SplitEnabled { get; set; }
    public int SplitSizeMb { get; set; } = 1024;
    public string ArchivePassword { get; set; } = "";
    public string ArchiveFormat { get; set; } = "7z";
    public string SevenZipPath { get; set; } = "";
}
