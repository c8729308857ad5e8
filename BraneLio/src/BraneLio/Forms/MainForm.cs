/*
 * Main window that owns the settings service, the API client and the UploadManager, and connects
 * them to the Uploads page. Queue entries live in _items, with _rows mapping each item id to its
 * list row. AddItem and UpdateRow keep the two in step, whether an item came from the user or from
 * a manager event. StartAsync hands the manager a copy of the items and the options built from
 * settings. A non-null _cts marks a run in progress, which gates Start, Stop, removal and a second
 * start. When the run ends, AfterRun shows a notification and may exit, sleep, hibernate or shut
 * down; closing cancels any run and saves the window's placement.
 */
using System.Diagnostics;
using BraneLio.Core.Api;
using BraneLio.Core.Models;
using BraneLio.Core.Services;
using BraneLio.UI;

namespace BraneLio.Forms;

/// <summary>
/// Main window: a sidebar with the Uploads and Settings pages. It creates the settings, the API
/// client and the upload manager, shows the queue and runs it.
/// </summary>
internal sealed partial class MainForm : Form
{
    private const string AppTitle = "Mirrored.to Uploader";

    private readonly SettingsService _settings;
    private readonly MirroredApiClient _api;
    private readonly UploadManager _manager;

    /// <summary>
    /// Both collections change only on the window's thread; manager events reach them through Ui.
    /// </summary>
    private readonly List<UploadItem> _items = new();
    private readonly Dictionary<string, ListViewItem> _rows = new();
    private CancellationTokenSource? _cts;

    private readonly NavButton _navUploads = new("Uploads", Glyphs.Upload);
    private readonly NavButton _navSettings = new("Settings", Glyphs.Settings);
    private readonly Panel _uploadsPage = new() { Dock = DockStyle.Fill };
    private readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None,
    };
    private readonly InputBox _linkBox = new();
    private readonly InputBox _log = new(multiline: true) { Height = Theme.S(110) };
    private readonly ModernButton _btnAdd = new("Add files", Glyphs.Add, ButtonKind.Primary);
    private readonly ModernButton _btnRemove = new("Remove", Glyphs.Delete);
    private readonly ModernButton _btnExport = new("Export links", Glyphs.Share);
    private readonly ModernButton _btnStart = new("Start", Glyphs.Play, ButtonKind.Success);
    private readonly ModernButton _btnStop = new("Stop", Glyphs.Stop, ButtonKind.Danger);
    private readonly NotifyIcon _tray = new() { Text = AppTitle };

    /// <summary>
    /// The API base can be overridden with the BRANELIO_API_URL environment variable; when it is
    /// unset or empty, the client uses its default.
    /// </summary>
    public MainForm()
        : this(new SettingsService(new DpapiSecretProtector()), Environment.GetEnvironmentVariable("BRANELIO_API_URL"))
    {
    }

    internal MainForm(SettingsService settings, string? apiUrl)
    {
        _settings = settings;
        _api = new MirroredApiClient(apiUrl);
        // One manager serves every run of this window.
        _manager = new UploadManager(_api, new SplitterService());
        // Workers raise these on pool threads; the window is touched on its own thread only.
        _manager.ItemAdded += item => Ui(() => AddItem(item));
        _manager.ItemChanged += item => Ui(() => UpdateRow(item));
        _manager.Log += msg => Ui(() => AppendLog(msg));
        // Upload info the manager receives during a run is cached and saved, just as a Settings
        // refresh would do.
        _manager.UploadInfoReceived += info => Ui(() => { _settings.Settings.ApplyUploadInfo(info); _settings.Save(); });

        Text = AppTitle;
        Icon = Theme.AppIcon;
        Font = Theme.Body;
        BackColor = Theme.PageBg;
        // Sizes are scaled by Theme.S, so automatic form scaling is off to avoid scaling twice.
        AutoScaleMode = AutoScaleMode.None;
        Size = new Size(Theme.S(1100), Theme.S(720));
        MinimumSize = new Size(Theme.S(820), Theme.S(560));
        StartPosition = FormStartPosition.CenterScreen;

        var sidebar = new Panel { Dock = DockStyle.Left, Width = Theme.S(200), BackColor = Theme.Surface, Padding = new Padding(0, Theme.S(12), 0, 0) };
        // Controls docked to the top stack with the last one added on top, so Uploads appears
        // above Settings.
        foreach (var nav in new[] { _navSettings, _navUploads }) { nav.Dock = DockStyle.Top; sidebar.Controls.Add(nav); }
        _navUploads.Click += (_, _) => ShowPage(_uploadsPage);
        _navSettings.Click += (_, _) => ShowPage(_settingsPage);

        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Theme.S(16)) };
        BuildUploadsPage();
        BuildSettingsPage();
        content.Controls.Add(_uploadsPage);
        content.Controls.Add(_settingsPage);
        Controls.Add(content);
        // The sidebar is added last, so it docks first and the filled content takes the space left
        // beside it.
        Controls.Add(sidebar);
        ShowPage(_uploadsPage);

        _tray.Icon = Theme.AppIcon;
        _tray.Visible = true;
        // Double-clicking the tray icon brings back a window that was hidden by minimizing to the
        // tray.
        _tray.DoubleClick += (_, _) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        // This runs after the default size and centering are set, so saved bounds replace them.
        RestorePlacement();
        UpdateButtons();
    }

    private void BuildUploadsPage()
    {
        var card = new CardPanel("Upload queue", Glyphs.List) { Dock = DockStyle.Fill };
        var toolbar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        foreach (var b in new[] { _btnAdd, _btnRemove, _btnExport, _btnStart, _btnStop })
        {
            b.Margin = new Padding(0, 0, Theme.S(8), 0);
            toolbar.Controls.Add(b);
        }
        _btnAdd.Click += (_, _) => AddFilesFromDialog();
        _btnRemove.Click += (_, _) => RemoveSelected();
        _btnExport.Click += (_, _) => { using var dlg = new ExportLinksForm(_items, _settings); dlg.ShowDialog(this); };
        _btnStart.Click += async (_, _) => await StartAsync();
        _btnStop.Click += (_, _) => Stop();

        var btnLink = new ModernButton("Add link", Glyphs.Link);
        btnLink.Click += (_, _) => AddLink(_linkBox.Text);
        // Pressing Enter in the link box queues the link, just as the Add link button does.
        _linkBox.Box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) AddLink(_linkBox.Text); };

        foreach (var (name, width) in new[] { ("Name", 240), ("Size", 80), ("Status", 190), ("Progress", 70), ("Speed", 90), ("Short link", 160) })
            _list.Columns.Add(name, Theme.S(width));
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _log.Box.ReadOnly = true;
        _log.Box.ScrollBars = ScrollBars.Vertical;

        card.Add(toolbar, false);
        card.Add(new FormRow("Web link", _linkBox, btnLink).Stretch(_linkBox));
        card.Add(_list, fill: true);
        card.Add(_log);
        _uploadsPage.Controls.Add(card);
    }

    internal void ShowPage(Control page)
    {
        _uploadsPage.Visible = page == _uploadsPage;
        _settingsPage.Visible = page == _settingsPage;
        _navUploads.Selected = page == _uploadsPage;
        _navSettings.Selected = page == _settingsPage;
        if (page == _settingsPage) LoadSettingsPage();
    }

    private void AddFilesFromDialog()
    {
        var s = _settings.Settings;
        using var dlg = new OpenFileDialog
        {
            Title = "Add files",
            Multiselect = true,
            InitialDirectory = Directory.Exists(s.LastAddFolder) ? s.LastAddFolder : "",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The folder of the first chosen file is remembered and saved at once.
        s.LastAddFolder = Path.GetDirectoryName(dlg.FileNames[0]) ?? "";
        _settings.Save();
        AddFiles(dlg.FileNames);
    }

    internal void AddFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths) AddItem(UploadItem.FromFile(path));
    }

    /// <summary>Queues a link for the server to fetch; only http and https links are taken.</summary>
    internal void AddLink(string text)
    {
        string url = text.Trim();
        // The link must be absolute and use http or https: "example.com" fails to parse as
        // absolute, and an ftp link is rejected by its scheme.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            MessageBox.Show(this, "Enter a web link that starts with http:// or https://.", AppTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        AddItem(UploadItem.FromUrl(url));
        // The box is cleared only after a link is accepted, so a rejected link stays in the box
        // for editing.
        _linkBox.Text = "";
    }

    private void AddItem(UploadItem item)
    {
        _items.Add(item);
        // One empty cell per column is created up front, so UpdateRow can write SubItems 0 to 5 by
        // index.
        var row = new ListViewItem(new string[_list.Columns.Count]) { Tag = item };
        _rows[item.Id] = row;
        _list.Items.Add(row);
        UpdateRow(item);
    }

    private void UpdateRow(UploadItem item)
    {
        // Updates for items already removed from the list are ignored.
        if (!_rows.TryGetValue(item.Id, out var row)) return;
        // A split part shows its label in parentheses after the name.
        row.SubItems[0].Text = item.PartLabel is null ? item.DisplayName : $"{item.DisplayName} ({item.PartLabel})";
        // Remote links have no known size, so the size cell stays empty.
        row.SubItems[1].Text = item.IsRemote ? "" : UploadManager.FormatBytes(item.SizeBytes);
        row.SubItems[2].Text = item.StatusText;
        row.SubItems[3].Text = $"{item.ProgressPercent:0}%";
        // The speed cell is blank unless the speed is above zero.
        row.SubItems[4].Text = item.SpeedBytesPerSec > 0 ? UploadManager.FormatBytes(item.SpeedBytesPerSec) + "/s" : "";
        row.SubItems[5].Text = item.ShortUrl;
        row.ForeColor = item.Status switch
        {
            UploadStatus.Failed => Theme.Danger,
            UploadStatus.Completed => Theme.Success,
            _ => Theme.Text,
        };
        UpdateButtons();
    }

    /// <summary>Removes the selected items; during a run only finished ones, since the rest are queued.</summary>
    private void RemoveSelected()
    {
        // A copy of the selection is taken because removing rows changes SelectedItems while it is
        // being walked.
        foreach (var row in _list.SelectedItems.Cast<ListViewItem>().ToList())
        {
            var item = (UploadItem)row.Tag;
            // During a run, only Completed, Failed and Split items (the IsFinished states) can be
            // removed; Queued or Cancelled items stay.
            if (_cts is not null && !item.IsFinished) continue;
            // The item goes to UploadManager.CleanupTemp before it leaves both collections.
            UploadManager.CleanupTemp(item);
            _items.Remove(item);
            _rows.Remove(item.Id);
            _list.Items.Remove(row);
        }
        UpdateButtons();
    }

    internal async Task StartAsync()
    {
        // Ignores a second start while a run is active.
        if (_cts is not null) return;
        // This checks the saved key, so a key typed in Settings but not saved does not count.
        if (string.IsNullOrEmpty(_settings.ApiKey))
        {
            MessageBox.Show(this, "Enter your API key in Settings before uploading.", AppTitle,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            ShowPage(_settingsPage);
            return;
        }
        _cts = new CancellationTokenSource();
        UpdateButtons();
        bool stopped;
        try
        {
            // ToList gives the manager a snapshot, so later removals from _items don't change the
            // run's list.
            await _manager.RunAsync(_items.ToList(), _settings.BuildOptions(), _cts.Token);
        }
        finally
        {
            // This is read before the source is disposed. A Stop or a closing window leaves the
            // source cancelled, which AfterRun treats as stopped.
            stopped = _cts.IsCancellationRequested;
            _cts.Dispose();
            _cts = null;
        }
        // The window may have closed while the run was being awaited.
        if (IsDisposed) return;
        UpdateButtons();
        AfterRun(stopped);
    }

    internal void Stop() => _cts?.Cancel();

    /// <summary>Tells how the run went and, unless it was stopped, runs the after-queue action.</summary>
    private void AfterRun(bool stopped)
    {
        var s = _settings.Settings;
        // The counts cover every item in the list, not just this run's: three earlier completions
        // plus two new ones report 5 finished.
        if (s.ShowNotifications)
            _tray.ShowBalloonTip(5000, AppTitle,
                $"{_items.Count(i => i.Status == UploadStatus.Completed)} finished, " +
                $"{_items.Count(i => i.Status == UploadStatus.Failed)} failed.", ToolTipIcon.Info);
        // A stopped run skips the after-queue action, so Stop never leads to exit, sleep or
        // shutdown.
        if (stopped) return;
        switch (s.AfterQueueAction)
        {
            case AfterQueueActions.Exit:
                // Close goes through OnFormClosing, so the window placement is saved before exit.
                Close();
                break;
            case AfterQueueActions.Sleep:
                Application.SetSuspendState(PowerState.Suspend, false, false);
                break;
            case AfterQueueActions.Hibernate:
                Application.SetSuspendState(PowerState.Hibernate, false, false);
                break;
            case AfterQueueActions.Shutdown:
                // The delay leaves the user time to cancel it with "shutdown /a".
                Process.Start(new ProcessStartInfo("shutdown", "/s /t 30") { UseShellExecute = false, CreateNoWindow = true });
                break;
        }
    }

    private void UpdateButtons()
    {
        bool running = _cts is not null;
        // Start is enabled only when idle and when at least one item is not Completed, Failed or
        // Split; Queued and Cancelled items count as pending.
        _btnStart.Enabled = !running && _items.Any(i => !i.IsFinished);
        _btnStop.Enabled = running;
        _btnRemove.Enabled = _list.SelectedItems.Count > 0;
        _btnExport.Enabled = _items.Any(i => i.HasLinks);
        // The Uploads badge counts items not yet finished.
        _navUploads.Badge = _items.Count(i => !i.IsFinished);
    }

    private void AppendLog(string message) => _log.Box.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");

    private void Ui(Action action)
    {
        if (IsDisposed) return;
        // BeginInvoke queues the action without waiting, so worker threads do not block on the
        // window.
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    /// <summary>Opens where the window was last closed, when that place is still on a screen.</summary>
    private void RestorePlacement()
    {
        var s = _settings.Settings;
        var bounds = new Rectangle(s.WindowX, s.WindowY, s.WindowWidth, s.WindowHeight);
        // Zero sizes mean no placement has been saved yet. Bounds that touch no screen's working
        // area are ignored, and the window stays centered.
        if (bounds.Width <= 0 || bounds.Height <= 0 || !Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(bounds))) return;
        StartPosition = FormStartPosition.Manual;
        Bounds = bounds;
        // Bounds are applied first, so leaving the maximized state returns to the saved normal
        // size.
        if (s.WindowMaximized) WindowState = FormWindowState.Maximized;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Hiding leaves only the tray icon, whose double-click restores the window.
        if (WindowState == FormWindowState.Minimized && _settings.Settings.MinimizeToTray) Hide();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Cancelling lets a running upload stop when the window closes.
        _cts?.Cancel();
        var s = _settings.Settings;
        // RestoreBounds holds the normal-state bounds while the window is minimized or maximized,
        // so the saved size is the normal one.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        (s.WindowX, s.WindowY, s.WindowWidth, s.WindowHeight) = (bounds.X, bounds.Y, bounds.Width, bounds.Height);
        s.WindowMaximized = WindowState == FormWindowState.Maximized;
        _settings.Save();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Disposing the tray icon removes it from the notification area once the window has
        // closed.
        _tray.Dispose();
        base.OnFormClosed(e);
    }
}
