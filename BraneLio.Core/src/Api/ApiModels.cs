namespace BraneLio.Core.Api;

/// <summary>An error answer of the service, or an answer the client cannot use.</summary>
public sealed class ApiException(string message) : Exception(message);

public sealed class MirrorInfo
{
    public string Name { get; set; } = "";
}

/// <summary>A fresh upload session and the limits of the account it belongs to.</summary>
public sealed class UploadInfo
{
    public string UploadId { get; set; } = "";
    public string FileUploadUrl { get; set; } = "";
    public string RemoteUploadUrl { get; set; } = "";
    public List<MirrorInfo> AvailableMirrors { get; set; } = new();
    public List<MirrorInfo> DefaultMirrors { get; set; } = new();
    public List<MirrorInfo> UserMirrors { get; set; } = new();
    public int MaxMirrors { get; set; }
    public int MaxFileSizeMb { get; set; }
}

public sealed class AccountInfo
{
    public string Username { get; set; } = "";
    public bool IsPro { get; set; }
    public int MaxMirrors { get; set; }
    public int MaxFileSizeMb { get; set; }
}

public sealed class FinishResult
{
    public string FileId { get; set; } = "";
    public string FullUrl { get; set; } = "";
    public string ShortUrl { get; set; } = "";
}
