/*
 * Holds the user's persisted options, a cache of server-reported mirror and account limits, and
 * the valid end-of-run action strings. ApplyUploadInfo replaces the mirror cache and stamps its
 * time. ApplyAccountInfo updates the identity fields and overwrites limits only with positive
 * values. Normalize pulls numeric options back into range, resets unknown format or action strings
 * to defaults, and cleans the mirror selection.
 */
using System.Linq;
using BraneLio.Core.Api;

namespace BraneLio.Core.Models;

/// <summary>
/// End-of-run action. "none" does nothing.
/// </summary>
public static class AfterQueueActions
{
    public const string None = "none";
    public const string Exit = "exit";
    public const string Sleep = "sleep";
    public const string Hibernate = "hibernate";
    public const string Shutdown = "shutdown";

    /// <summary>
    /// Normalize checks AfterQueueAction against this array, so a new action constant must also be
    /// listed here or it will be reset to None.
    /// </summary>
    public static readonly string[] All = [None, Exit, Sleep, Hibernate, Shutdown];

    /// <summary>
    /// Any string not matched here, including None and unknown values, is described as "Do
    /// nothing".
    /// </summary>
    public static string Describe(string action) => action switch
    {
        Exit => "Exit the app",
        Sleep => "Put the computer to sleep",
        Hibernate => "Hibernate the computer",
        Shutdown => "Shut down the computer",
        _ => "Do nothing",
    };
}

/// <summary>Persisted user options.</summary>
public sealed class AppSettings
{
    public string ApiKeyProtected { get; set; } = "";

    public List<string> SelectedMirrors { get; set; } = new();
    public bool PasswordProtectLinks { get; set; }
    public string LinkPasswordProtected { get; set; } = "";

    public bool SplitEnabled { get; set; }
    /// <summary>
    /// Normalize raises any value under 10 to 10.
    /// </summary>
    public int SplitSizeMb { get; set; } = 1024;
    public string ArchivePasswordProtected { get; set; } = "";
    public string ArchiveFormat { get; set; } = "7z";
    public string SevenZipPath { get; set; } = "";

    /// <summary>Number of files uploaded concurrently (1 = sequential).</summary>
    public int MaxParallelUploads { get; set; } = 2;

    /// <summary>Optional e-mail the finished-link notification is sent to.</summary>
    public string NotifyEmail { get; set; } = "";

    public bool CheckUpdatesOnStartup { get; set; } = true;

    public string LastExportFolder { get; set; } = "";
    public string LastAddFolder { get; set; } = "";
    /// <summary>
    /// Normalize replaces a value outside AfterQueueActions.All with None.
    /// </summary>
    public string AfterQueueAction { get; set; } = AfterQueueActions.None;
    public bool MinimizeToTray { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;

    public int WindowX { get; set; }
    public int WindowY { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    // Cached from the last upload info and account info.
    public List<MirrorInfo> CachedAvailableMirrors { get; set; } = new();
    public List<string> CachedDefaultMirrors { get; set; } = new();
    public List<string> CachedUserMirrors { get; set; } = new();
    public int CachedMaxMirrors { get; set; }
    public int CachedMaxFileSizeMb { get; set; }
    public string CachedUsername { get; set; } = "";
    public bool CachedIsPro { get; set; }
    public DateTime? CachedAtUtc { get; set; }

    public void ApplyUploadInfo(UploadInfo info)
    {
        // The cache gets new lists built from info; default and user mirrors are reduced to their
        // names, while available mirrors keep the whole MirrorInfo entries.
        CachedAvailableMirrors = info.AvailableMirrors.ToList();
        CachedDefaultMirrors = info.DefaultMirrors.Select(m => m.Name).ToList();
        CachedUserMirrors = info.UserMirrors.Select(m => m.Name).ToList();
        CachedMaxMirrors = info.MaxMirrors;
        CachedMaxFileSizeMb = info.MaxFileSizeMb;
        // Only upload info sets this timestamp; ApplyAccountInfo leaves it unchanged.
        CachedAtUtc = DateTime.UtcNow;
    }

    public void ApplyAccountInfo(AccountInfo acc)
    {
        CachedUsername = acc.Username;
        CachedIsPro = acc.IsPro;
        // A zero or negative account limit keeps whatever ApplyUploadInfo stored. For example,
        // MaxMirrors 0 leaves a cached 5 in place.
        if (acc.MaxMirrors > 0) CachedMaxMirrors = acc.MaxMirrors;
        if (acc.MaxFileSizeMb > 0) CachedMaxFileSizeMb = acc.MaxFileSizeMb;
    }

    public void Normalize()
    {
        // Clamped to 1..10, the same range UploadManager.RunAsync applies to MaxParallel. For
        // example, 0 becomes 1 and 12 becomes 10.
        if (MaxParallelUploads < 1) MaxParallelUploads = 1;
        if (MaxParallelUploads > 10) MaxParallelUploads = 10;
        if (SplitSizeMb < 10) SplitSizeMb = 10;
        // The comparison is case-sensitive, so "ZIP" also falls back to "7z".
        if (ArchiveFormat != "7z" && ArchiveFormat != "zip") ArchiveFormat = "7z";
        if (!AfterQueueActions.All.Contains(AfterQueueAction)) AfterQueueAction = AfterQueueActions.None;
        // Trims, lowercases, drops blanks and removes duplicates in first-seen order. For example,
        // [" Foo", "foo", ""] becomes ["foo"].
        SelectedMirrors = SelectedMirrors
            .Select(s => s.Trim().ToLowerInvariant())
            .Where(s => s.Length > 0)
            .Distinct()
            .ToList();
    }
}
