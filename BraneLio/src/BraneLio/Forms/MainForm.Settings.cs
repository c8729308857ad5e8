/*
 * Builds the Settings page once and moves values between its controls and SettingsService.
 * LoadSettingsPage copies stored values into the controls each time ShowPage opens the page, so
 * unsaved edits are dropped when the user leaves and comes back. SaveSettings copies the values
 * back, normalizes them and writes the file. RefreshAccountAsync fetches upload and account info
 * with the key currently typed in the box, caches it in the settings and saves, but only
 * SaveSettings stores the key itself.
 */
using System.Linq;
using BraneLio.Core.Models;
using BraneLio.UI;

namespace BraneLio.Forms;

/// <summary>The Settings page: every option a job reads, saved through the settings service.</summary>
internal sealed partial class MainForm
{
    private readonly FlowLayoutPanel _settingsPage = new()
    {
        Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
    };
    private readonly CardPanel _accountCard = new("Account", Glyphs.Contact) { AutoHeight = true };
    private readonly InputBox _apiKeyBox = new();
    private readonly WrapLabel _accountLabel = new();
    private readonly CheckedListBox _mirrorList = new() { CheckOnClick = true, BorderStyle = BorderStyle.None, Height = Theme.S(130) };
    private readonly CheckBox _protectLinks = new() { Text = "Password-protect links", AutoSize = true };
    private readonly InputBox _linkPasswordBox = new();
    /// <summary>
    /// Assigned in BuildSettingsPage, which the constructor calls before anything reads this field.
    /// </summary>
    private FormRow _linkPasswordRow = null!;
    private readonly InputBox _emailBox = new();
    private readonly CheckBox _splitEnabled = new() { Text = "Split files larger than the part size into 7-Zip volumes", AutoSize = true };
    /// <summary>
    /// Part size in MB, from 10 up to 1048576.
    /// </summary>
    private readonly NumericUpDown _splitSize = new() { Minimum = 10, Maximum = 1048576, Width = Theme.S(100) };
    private readonly ComboBox _archiveFormat = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(100), Items = { "7z", "zip" } };
    private readonly InputBox _archivePasswordBox = new();
    private readonly InputBox _sevenZipBox = new();
    private readonly NumericUpDown _parallel = new() { Minimum = 1, Maximum = 10, Width = Theme.S(100) };
    /// <summary>
    /// Filled in BuildSettingsPage in the order of AfterQueueActions.All, so a list index is also
    /// an index into All.
    /// </summary>
    private readonly ComboBox _afterQueue = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Theme.S(240) };
    private readonly CheckBox _minimizeToTray = new() { Text = "Minimize to the system tray", AutoSize = true };
    private readonly CheckBox _showNotifications = new() { Text = "Show a notification when a run ends", AutoSize = true };
    private readonly Label _savedNote = new() { AutoSize = true, ForeColor = Theme.TextMuted };

    private void BuildSettingsPage()
    {
        // All three secret boxes start masked.
        foreach (var box in new[] { _apiKeyBox, _linkPasswordBox, _archivePasswordBox }) box.Box.UseSystemPasswordChar = true;
        foreach (var c in new Control[] { _protectLinks, _splitEnabled, _minimizeToTray, _showNotifications, _savedNote }) c.Font = Theme.Body;
        _afterQueue.Items.AddRange(AfterQueueActions.All.Select(AfterQueueActions.Describe).ToArray());

        var reveal = new ModernButton("Show", Glyphs.View) { IsToggle = true };
        // The toggle state is flipped by hand, and it unmasks only the API key box.
        reveal.Click += (_, _) => { reveal.Checked = !reveal.Checked; _apiKeyBox.Box.UseSystemPasswordChar = !reveal.Checked; };
        var refresh = new ModernButton("Refresh", Glyphs.Refresh);
        // RefreshAccountAsync catches its own errors and shows them in the account label, so this
        // awaited handler does not throw.
        refresh.Click += async (_, _) => await RefreshAccountAsync();
        _accountCard.Add(new FormRow("API key", _apiKeyBox, reveal).Stretch(_apiKeyBox));
        _accountCard.Add(new FormRow("", refresh), true, FormRow.LabelWidth);
        _accountCard.Add(_accountLabel);

        var mirrorsCard = new CardPanel("Mirrors", Glyphs.Cloud) { AutoHeight = true };
        mirrorsCard.Add(new WrapLabel("Each upload is copied to the checked mirrors. Refresh the account to load the list."));
        mirrorsCard.Add(_mirrorList);

        var linksCard = new CardPanel("Links", Glyphs.Lock) { AutoHeight = true };
        _linkPasswordRow = new FormRow("Link password", _linkPasswordBox).Stretch(_linkPasswordBox);
        // The password row is visible only while the checkbox is ticked.
        _protectLinks.CheckedChanged += (_, _) => linksCard.SetShown(_linkPasswordRow, _protectLinks.Checked);
        linksCard.Add(_protectLinks, false);
        linksCard.Add(_linkPasswordRow);
        // The row starts hidden. When LoadSettingsPage sets the checkbox to true, CheckedChanged
        // fires and shows the row.
        linksCard.SetShown(_linkPasswordRow, false);
        linksCard.Add(new FormRow("Notify e-mail", _emailBox).Stretch(_emailBox));

        var splitCard = new CardPanel("Splitting", Glyphs.Cut) { AutoHeight = true };
        var browse = new ModernButton("Browse…", Glyphs.Folder);
        browse.Click += (_, _) =>
        {
            // The first filter offers only files whose names start with 7z and end in .exe.
            using var dlg = new OpenFileDialog { Title = "Find 7-Zip", Filter = "7-Zip (7z*.exe)|7z*.exe|All files (*.*)|*.*" };
            if (dlg.ShowDialog(this) == DialogResult.OK) _sevenZipBox.Text = dlg.FileName;
        };
        splitCard.Add(_splitEnabled, false);
        splitCard.Add(new FormRow("Part size (MB)", _splitSize));
        splitCard.Add(new FormRow("Format", _archiveFormat));
        splitCard.Add(new FormRow("Archive password", _archivePasswordBox).Stretch(_archivePasswordBox));
        splitCard.Add(new FormRow("7-Zip path", _sevenZipBox, browse).Stretch(_sevenZipBox));

        var queueCard = new CardPanel("Queue", Glyphs.List) { AutoHeight = true };
        queueCard.Add(new FormRow("Parallel uploads", _parallel));
        queueCard.Add(new FormRow("After the queue", _afterQueue));
        queueCard.Add(_minimizeToTray, false);
        queueCard.Add(_showNotifications, false);

        var save = new ModernButton("Save settings", Glyphs.Save, ButtonKind.Primary);
        save.Click += (_, _) => SaveSettings();
        var saveRow = new FormRow("", save, _savedNote);

        // Each card gets a bottom gap of 12, scaled by Theme.S.
        foreach (var c in new Control[] { _accountCard, mirrorsCard, linksCard, splitCard, queueCard, saveRow })
        {
            c.Margin = new Padding(0, 0, 0, Theme.S(12));
            _settingsPage.Controls.Add(c);
        }
        // Cards take the page's width; the page scrolls vertically when they are taller.
        _settingsPage.Resize += (_, _) =>
        {
            // Subtracting the scroll bar's width keeps the cards inside the page even when the
            // scroll bar shows.
            foreach (Control c in _settingsPage.Controls) c.Width = _settingsPage.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        };
    }

    /// <summary>Fills the page from the saved settings.</summary>
    private void LoadSettingsPage()
    {
        var s = _settings.Settings;
        _apiKeyBox.Text = _settings.ApiKey;
        _protectLinks.Checked = s.PasswordProtectLinks;
        _linkPasswordBox.Text = _settings.LinkPassword;
        _emailBox.Text = s.NotifyEmail;
        _splitEnabled.Checked = s.SplitEnabled;
        // A stored size above the control's maximum is capped; for example, 2000000 is shown as
        // 1048576.
        _splitSize.Value = Math.Min(_splitSize.Maximum, s.SplitSizeMb);
        _archiveFormat.SelectedItem = s.ArchiveFormat;
        _archivePasswordBox.Text = _settings.ArchivePassword;
        _sevenZipBox.Text = s.SevenZipPath;
        _parallel.Value = s.MaxParallelUploads;
        // An action missing from AfterQueueActions.All gives -1, which clears the selection;
        // SaveSettings then stores None.
        _afterQueue.SelectedIndex = Array.IndexOf(AfterQueueActions.All, s.AfterQueueAction);
        _minimizeToTray.Checked = s.MinimizeToTray;
        _showNotifications.Checked = s.ShowNotifications;
        FillMirrors();
        ShowAccount();
    }

    private void FillMirrors()
    {
        // The match ignores case, so names still tick when their case differs from the available
        // list. Because EffectiveMirrors is used, the account's or the default mirrors appear
        // ticked when nothing is selected.
        var chosen = new HashSet<string>(_settings.EffectiveMirrors(), StringComparer.OrdinalIgnoreCase);
        _mirrorList.Items.Clear();
        // Only mirrors from the cached available list get a row, so selected names missing from
        // that list are not shown.
        foreach (var m in _settings.Settings.CachedAvailableMirrors)
            _mirrorList.Items.Add(m.Name, chosen.Contains(m.Name));
    }

    private void ShowAccount()
    {
        var s = _settings.Settings;
        // A null CachedAtUtc is read as account info that was never loaded.
        _accountCard.HeaderNote = s.CachedAtUtc is { } at ? $"Updated {at.ToLocalTime():g}" : "Not loaded yet";
        _accountLabel.Text = s.CachedAtUtc is null
            ? "Enter your API key and press Refresh."
            : $"{(s.CachedUsername.Length > 0 ? s.CachedUsername : "Account")} · {(s.CachedIsPro ? "Pro" : "Free")} · " +
              $"up to {s.CachedMaxMirrors} mirrors · {s.CachedMaxFileSizeMb} MB per file";
    }

    /// <summary>Loads the upload and account info for the key in the box, caches and saves it.</summary>
    internal async Task RefreshAccountAsync()
    {
        string key = _apiKeyBox.Text.Trim();
        try
        {
            // Both calls must succeed before anything is cached or saved. A failure in either
            // leaves the stored info as it was and puts the error text in the account label.
            var info = await _api.GetUploadInfoAsync(key, CancellationToken.None);
            var account = await _api.GetAccountInfoAsync(key, CancellationToken.None);
            _settings.Settings.ApplyUploadInfo(info);
            _settings.Settings.ApplyAccountInfo(account);
            _settings.Save();
            FillMirrors();
            ShowAccount();
        }
        catch (Exception ex)
        {
            _accountLabel.Text = ex.Message;
        }
    }

    internal void SaveSettings()
    {
        var s = _settings.Settings;
        _settings.ApiKey = _apiKeyBox.Text.Trim();
        // The ticked names replace the selection. Ticking none stores an empty list, which makes
        // EffectiveMirrors fall back to the account's or the default mirrors.
        s.SelectedMirrors = _mirrorList.CheckedItems.Cast<string>().ToList();
        s.PasswordProtectLinks = _protectLinks.Checked;
        _settings.LinkPassword = _linkPasswordBox.Text;
        s.NotifyEmail = _emailBox.Text.Trim();
        s.SplitEnabled = _splitEnabled.Checked;
        s.SplitSizeMb = (int)_splitSize.Value;
        // With no selection, the format falls back to 7z.
        s.ArchiveFormat = _archiveFormat.SelectedItem as string ?? "7z";
        _settings.ArchivePassword = _archivePasswordBox.Text;
        s.SevenZipPath = _sevenZipBox.Text.Trim();
        s.MaxParallelUploads = (int)_parallel.Value;
        s.AfterQueueAction = _afterQueue.SelectedIndex >= 0 ? AfterQueueActions.All[_afterQueue.SelectedIndex] : AfterQueueActions.None;
        s.MinimizeToTray = _minimizeToTray.Checked;
        s.ShowNotifications = _showNotifications.Checked;
        // Normalize runs before Save so the file holds normalized values.
        s.Normalize();
        _settings.Save();
        // Shows the local time in short form beside the Save button, as confirmation.
        _savedNote.Text = $"Saved at {DateTime.Now:t}";
    }
}
