/*
 * Keeps one AppSettings instance, loaded from a JSON file and normalized at construction, falling
 * back to defaults when the file is missing or unreadable. The three secrets are stored only in
 * protected form, and their properties run the protector on every get and set. BuildOptions copies
 * the current values into an UploadOptions for one run, and Save writes the whole object back.
 */
using System.Linq;
using System.Text.Json;
using BraneLio.Core.Models;

namespace BraneLio.Core.Services;

/// <summary>Encrypts and decrypts the secrets kept in the settings file.</summary>
public interface ISecretProtector
{
    string Protect(string plaintext);
    string Unprotect(string protectedValue);
}

/// <summary>Loads and saves <see cref="AppSettings"/> as JSON; secrets pass through the protector.</summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly ISecretProtector _protector;
    private readonly string _path;

    public SettingsService(ISecretProtector protector, string? path = null)
    {
        _protector = protector;
        // Without a given path, the file is BraneLio\settings.json under the user's roaming
        // application data folder.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraneLio", "settings.json");
        Settings = Load();
        // Normalize runs on defaults as well as on loaded data, so both go through the same
        // checks.
        Settings.Normalize();
    }

    public AppSettings Settings { get; }

    public string ApiKey
    {
        get => _protector.Unprotect(Settings.ApiKeyProtected);
        set => Settings.ApiKeyProtected = _protector.Protect(value);
    }

    public string LinkPassword
    {
        get => _protector.Unprotect(Settings.LinkPasswordProtected);
        set => Settings.LinkPasswordProtected = _protector.Protect(value);
    }

    public string ArchivePassword
    {
        get => _protector.Unprotect(Settings.ArchivePasswordProtected);
        set => Settings.ArchivePasswordProtected = _protector.Protect(value);
    }

    /// <summary>The chosen mirrors; with none saved, the account's own mirrors, else the service's defaults.</summary>
    public List<string> EffectiveMirrors()
    {
        var s = Settings;
        // This is the same fallback that the Settings page's mirror list shows. ToList returns a
        // new list, so a run's options don't share the settings' list.
        return (s.SelectedMirrors.Count > 0 ? s.SelectedMirrors
            : s.CachedUserMirrors.Count > 0 ? s.CachedUserMirrors : s.CachedDefaultMirrors).ToList();
    }

    public UploadOptions BuildOptions()
    {
        var s = Settings;
        return new UploadOptions
        {
            ApiKey = ApiKey,
            Mirrors = EffectiveMirrors(),
            MaxParallel = s.MaxParallelUploads,
            LinkPassword = s.PasswordProtectLinks ? LinkPassword : "",
            NotifyEmail = s.NotifyEmail,
            MaxFileSizeMb = s.CachedMaxFileSizeMb,
            SplitEnabled = s.SplitEnabled,
            SplitSizeMb = s.SplitSizeMb,
            ArchivePassword = ArchivePassword,
            ArchiveFormat = s.ArchiveFormat,
            SevenZipPath = s.SevenZipPath,
        };
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(Settings, Json));
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings();
        }
        catch { /* unreadable or corrupt: start from defaults */ }
        return new AppSettings();
    }
}
