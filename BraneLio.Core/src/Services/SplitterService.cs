using System.Diagnostics;
using System.Linq;

namespace BraneLio.Core.Services;

public sealed record SplitResult(IReadOnlyList<string> PartPaths);

/// <summary>Cuts a file into 7-Zip volumes with an external 7-Zip executable.</summary>
public sealed class SplitterService
{
    /// <summary>The configured path when it exists, else 7-Zip beside the app, else its usual install folder.</summary>
    public static string? FindSevenZip(string? configured)
    {
        // A configured path that does not exist is passed over without notice.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        string appDir = AppDomain.CurrentDomain.BaseDirectory;
        // Search order is 7za.exe, then 7z.exe beside the app, then the 64-bit and the 32-bit
        // Program Files folders.
        var candidates = new List<string> { Path.Combine(appDir, "7za.exe"), Path.Combine(appDir, "7z.exe") };
        foreach (var programFiles in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string dir = Environment.GetFolderPath(programFiles);
            // GetFolderPath returns an empty string for a folder the system lacks.
            if (dir.Length > 0) candidates.Add(Path.Combine(dir, "7-Zip", "7z.exe"));
        }
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Writes the volumes into a new folder under the temp folder and returns their paths in
    /// order. On failure or cancellation the folder is deleted before the exception leaves.
    /// </summary>
    public async Task<SplitResult> SplitAsync(string sevenZip, string sourcePath, int volumeMb,
        string? password, string format, Action<string>? log, CancellationToken ct)
    {
        // Any format other than exactly "zip" in lower case gives 7z.
        string type = format == "zip" ? "zip" : "7z";
        // A new folder per split keeps the volume search at the end from seeing other files'
        // parts.
        string dir = Path.Combine(Path.GetTempPath(), "BraneLio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string archive = Path.Combine(dir, Path.GetFileNameWithoutExtension(sourcePath) + "." + type);

        // -v sets the volume size; for example, 1024 gives -v1024m. -y answers every prompt, so
        // 7-Zip never waits for input.
        var args = new List<string> { "a", "-t" + type, $"-v{volumeMb}m", "-y" };
        if (!string.IsNullOrEmpty(password))
        {
            args.Add("-p" + password);
            // Also hides the file names inside the archive; zip has no such option.
            if (type == "7z") args.Add("-mhe=on");
        }
        args.Add(archive);
        args.Add(sourcePath);

        using var proc = new Process
        {
            StartInfo = new ProcessStartInfo(sevenZip, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
            EnableRaisingEvents = true,
        };
        // Continuations run apart from the Exited handler's thread.
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        proc.Exited += (_, _) => exited.TrySetResult(true);
        try
        {
            proc.Start();
            // Both pipes are drained from the start, so a full output buffer cannot stall 7-Zip.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            // Cancelling faults the wait, which leads to the catch that kills the process.
            using (ct.Register(() => exited.TrySetCanceled()))
                await exited.Task.ConfigureAwait(false);
            proc.WaitForExit();
            if (proc.ExitCode != 0)
            {
                string error = (await stderr.ConfigureAwait(false)).Trim();
                throw new InvalidOperationException("7-Zip failed: " +
                    (error.Length > 0 ? error : (await stdout.ConfigureAwait(false)).Trim()));
            }
        }
        catch
        {
            // After a nonzero exit the process is already gone, so only the folder is removed.
            try { if (!proc.HasExited) proc.Kill(); proc.WaitForExit(); } catch { /* already gone */ }
            try { Directory.Delete(dir, true); } catch { /* best effort */ }
            throw;
        }

        // 7-Zip numbers volumes .001, .002 and so on, so ordinal order is part order.
        var parts = Directory.GetFiles(dir, Path.GetFileName(archive) + ".*")
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
        log?.Invoke($"Split \"{Path.GetFileName(sourcePath)}\" into {parts.Count} part(s) of {volumeMb} MB.");
        return new SplitResult(parts);
    }

    public static void TryDeleteFile(string path)
    {
        try { File.Delete(path); } catch { /* in use or already gone */ }
    }
}
