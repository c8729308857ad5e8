/*
 * Drives ExportLinksForm and MainForm against the shared stub. Tests call the same public methods
 * that the buttons call, and read private fields by reflection to check the results. Async jobs
 * are waited on through Pump, which keeps processing window messages so that work posted back to
 * the window's thread can run while the test waits. Every test makes its settings file in a new
 * temp folder.
 */
using System.Diagnostics;
using System.Reflection;
using BraneLio.Core.Models;
using BraneLio.Core.Services;
using BraneLio.Forms;
using BraneLio.UI;

namespace BraneLio.Tests;

/// <summary>The window's jobs, driven through the same methods its buttons call.</summary>
[Collection("stub")]
public sealed class WindowTests
{
    private readonly StubServer _stub;

    public WindowTests(StubServer stub)
    {
        _stub = stub;
        Theme.Init();
    }

    private static string NewPath() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");

    private static SettingsService NewSettings(string path, string key = StubServer.Key)
    {
        // Defaults to the fixture's key and to the single mirror alpha.
        var settings = new SettingsService(new DpapiSecretProtector(), path) { ApiKey = key };
        settings.Settings.SelectedMirrors = ["alpha"];
        return settings;
    }

    /// <summary>
    /// Reads a private instance field by name. If the field is renamed, GetField returns null and
    /// the null-forgiving access throws.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Searches depth first through all nested controls, listing each parent before its children;
    /// the root itself is not included.
    /// </summary>
    private static List<T> Find<T>(Control root) where T : Control
    {
        var found = new List<T>();
        foreach (Control c in root.Controls)
        {
            if (c is T t) found.Add(t);
            found.AddRange(Find<T>(c));
        }
        return found;
    }

    /// <summary>Pumps window messages until the task ends, as the program's message loop would.</summary>
    private static void Pump(Task task)
    {
        // Stops pumping after 60 s at most. GetResult then rethrows any failure of the task.
        var clock = Stopwatch.StartNew();
        while (!task.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(60))
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        task.GetAwaiter().GetResult();
    }

    [Fact]
    public void Export_shows_full_short_or_both_links_with_or_without_names()
    {
        var a = UploadItem.FromFile(StubServer.NewFile(1));
        var b = UploadItem.FromFile(StubServer.NewFile(1));
        (a.FullUrl, a.ShortUrl, b.FullUrl, b.ShortUrl) = ("http://h/files/a", "http://h/a", "http://h/files/b", "http://h/b");
        // This item has no URLs, and the expected previews leave it out.
        var unfinished = UploadItem.FromFile(StubServer.NewFile(1));
        using var form = new ExportLinksForm([a, unfinished, b], NewSettings(NewPath()));
        form.Show();
        var buttons = Find<ModernButton>(form);
        var names = Find<CheckBox>(form).Single();
        var preview = Find<InputBox>(form).Single();
        string nl = Environment.NewLine;

        // By default the preview shows full URLs with names, with a blank line between entries.
        Assert.Equal($"{a.DisplayName}{nl}http://h/files/a{nl}{nl}{b.DisplayName}{nl}http://h/files/b{nl}", preview.Text);
        buttons.Single(x => x.Text == "Short URLs").PerformClick();
        // With Short URLs chosen and names off, each entry is one link per line.
        names.Checked = false;
        Assert.Equal($"http://h/a{nl}http://h/b{nl}", preview.Text);
        buttons.Single(x => x.Text == "Both").PerformClick();
        // Both lists the full URL and then the short URL for each item, with names still off.
        Assert.Equal($"http://h/files/a{nl}http://h/a{nl}{nl}http://h/files/b{nl}http://h/b{nl}", preview.Text);

        // The preview and every button must lie inside the card, not be clipped below it.
        var card = Find<CardPanel>(form).Single();
        // Each control's client area is converted to the card's client coordinates and must fit
        // entirely inside the card.
        Assert.All(buttons.Append<Control>(preview), c => Assert.True(card.ClientRectangle.Contains(card.RectangleToClient(c.RectangleToScreen(c.ClientRectangle))), c.Text));
    }

    [Fact]
    public void Main_window_queues_a_file_and_a_link_and_uploads_them()
    {
        using var form = new MainForm(NewSettings(NewPath()), _stub.ApiUrl);
        form.Show();
        form.AddFiles([StubServer.NewFile(5000)]);
        // One local file and one remote link, so both upload paths are used.
        form.AddLink(_stub.SeedLink);

        Pump(form.StartAsync());

        var items = Field<List<UploadItem>>(form, "_items");
        Assert.Equal(2, items.Count);
        Assert.All(items, i => Assert.Equal(UploadStatus.Completed, i.Status));
        // Column 2 of each row is the status shown to the user.
        Assert.All(Field<ListView>(form, "_list").Items.Cast<ListViewItem>(), row => Assert.Equal("Done", row.SubItems[2].Text));
    }

    [Fact]
    public void Settings_page_refreshes_the_account_and_saves_the_key_and_mirrors()
    {
        string path = NewPath();
        // Starts with an empty key, so the account is only loaded by the refreshes below.
        using var form = new MainForm(NewSettings(path, key: ""), _stub.ApiUrl);
        form.Show();
        form.ShowPage(Field<Control>(form, "_settingsPage"));
        var keyBox = Field<InputBox>(form, "_apiKeyBox");
        var account = Field<WrapLabel>(form, "_accountLabel");
        var mirrors = Field<CheckedListBox>(form, "_mirrorList");

        keyBox.Text = "wrong";
        Pump(form.RefreshAccountAsync());
        // A wrong key puts the stub's error message in the account label.
        Assert.Equal("Invalid API key.", account.Text);

        keyBox.Text = StubServer.Key;
        Pump(form.RefreshAccountAsync());
        // The mirror list is filled from the stub's available mirrors.
        Assert.Equal(["alpha", "beta", "gamma"], mirrors.Items.Cast<string>());
        // The label combines the stub's username, the non-pro plan, and the 2-mirror and 5 MB
        // limits.
        Assert.Equal("demo · Free · up to 2 mirrors · 5 MB per file", account.Text);
        // Unchecking alpha and checking gamma should leave gamma as the only saved mirror.
        mirrors.SetItemChecked(0, false);
        mirrors.SetItemChecked(2, true);
        form.SaveSettings();

        Assert.DoesNotContain(StubServer.Key, File.ReadAllText(path));
        var next = new SettingsService(new DpapiSecretProtector(), path).BuildOptions();
        Assert.Equal(StubServer.Key, next.ApiKey);
        Assert.Equal(["gamma"], next.Mirrors);
    }

    [Fact]
    public void Exit_after_the_queue_closes_the_window_but_not_after_stop()
    {
        var settings = NewSettings(NewPath());
        settings.Settings.AfterQueueAction = AfterQueueActions.Exit;
        // No using block here, since the Exit action is expected to dispose the window.
        var form = new MainForm(settings, _stub.ApiUrl);
        form.Show();
        form.AddFiles([StubServer.NewFile(10)]);

        // Stopping before the run finishes must not trigger the after-queue action.
        var stopped = form.StartAsync();
        form.Stop();
        Pump(stopped);
        Assert.False(form.IsDisposed);

        // A run that completes fully triggers Exit, which closes and disposes the window.
        Pump(form.StartAsync());
        Assert.True(form.IsDisposed);
    }
}
