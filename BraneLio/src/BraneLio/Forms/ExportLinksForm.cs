/*
 * Shows share links for the uploads that have them in a dialog. Three mutually exclusive toggles
 * (full, short, both) and a file-name checkbox control the output. Each change calls Render, which
 * refills the read-only text box from BuildText. Copy and save call BuildText again instead of
 * reading the box, so they use the current options. Saving writes UTF-8 without a byte order mark
 * and stores the chosen folder in the settings service for the next export.
 */
using System.Text;
using BraneLio.Core.Models;
using BraneLio.Core.Services;
using BraneLio.UI;

namespace BraneLio.Forms;

/// <summary>
/// Dialog that shows the links of the finished uploads, lets you choose between
/// full links and short links, and copy them to the clipboard or save them to a .txt file.
/// </summary>
internal sealed class ExportLinksForm : Form
{
    private readonly IReadOnlyList<UploadItem> _items;
    private readonly SettingsService _settings;

    private readonly ModernButton _tFull = new("Full URLs", Glyphs.Link, ButtonKind.Secondary) { IsToggle = true, Checked = true };
    private readonly ModernButton _tShort = new("Short URLs", Glyphs.Link, ButtonKind.Secondary) { IsToggle = true };
    private readonly ModernButton _tBoth = new("Both", null, ButtonKind.Secondary) { IsToggle = true };
    private readonly CheckBox _chkNames = new() { Text = "Include file names", AutoSize = true, Checked = true };
    private readonly InputBox _out = new(multiline: true);

    public ExportLinksForm(IReadOnlyList<UploadItem> items, SettingsService settings)
    {
        _items = items;
        _settings = settings;

        Text = "Export links";
        Icon = Theme.AppIcon;
        Font = Theme.Body;
        BackColor = Theme.PageBg;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.None;
        Size = new Size(Theme.S(780), Theme.S(540));
        MinimumSize = new Size(Theme.S(560), Theme.S(380));
        ShowInTaskbar = false;
        MinimizeBox = false;
        Padding = new Padding(Theme.S(16));

        // The count uses the same HasLinks filter that BuildText applies, so the header matches
        // the number of entries listed.
        var card = new CardPanel($"{items.Count(i => i.HasLinks)} upload(s) ready to share", Glyphs.Share) { Dock = DockStyle.Fill };

        // Format selector (full / short / both).
        var modePanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        foreach (var t in new[] { _tFull, _tShort, _tBoth })
        {
            t.Margin = new Padding(0, 0, Theme.S(6), 0);
            modePanel.Controls.Add(t);
            // Makes the three toggles behave as a radio group: the handler compares each button
            // with the clicked one, so only it ends up checked, then it re-renders.
            t.Click += (_, _) => { _tFull.Checked = ReferenceEquals(t, _tFull); _tShort.Checked = ReferenceEquals(t, _tShort); _tBoth.Checked = ReferenceEquals(t, _tBoth); Render(); };
        }
        _chkNames.Font = Theme.Body;
        _chkNames.ForeColor = Theme.TextSecondary;
        _chkNames.Margin = new Padding(Theme.S(12), Theme.S(8), 0, 0);
        _chkNames.CheckedChanged += (_, _) => Render();
        modePanel.Controls.Add(_chkNames);

        _out.Box.ReadOnly = true;
        _out.Box.BackColor = Theme.Surface;
        _out.Box.WordWrap = false;
        _out.Box.ScrollBars = ScrollBars.Both;

        var copyBtn = new ModernButton("Copy to clipboard", Glyphs.Copy, ButtonKind.Primary);
        var saveBtn = new ModernButton("Save to file…", Glyphs.Save, ButtonKind.Secondary);
        var closeBtn = new ModernButton("Close", null, ButtonKind.Ghost) { DialogResult = DialogResult.Cancel };
        copyBtn.Click += (_, _) => CopyToClipboard();
        saveBtn.Click += (_, _) => SaveToFile();
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        foreach (var b in new Control[] { copyBtn, saveBtn, closeBtn }) { b.Margin = new Padding(0, 0, Theme.S(8), 0); actions.Controls.Add(b); }

        card.Add(modePanel);
        card.Add(_out, fill: true);
        card.Add(actions);

        Controls.Add(card);
        CancelButton = closeBtn;
        AcceptButton = copyBtn;

        // Fills the box once at startup with the defaults: full URLs with file names.
        Render();
    }

    /// <summary>Builds the text to copy/save depending on the current format and options.</summary>
    private string BuildText()
    {
        // Both turns on both flags; for example, with Both checked an item gets its name, full URL
        // and short URL on separate lines.
        bool full = _tFull.Checked || _tBoth.Checked;
        bool shortU = _tShort.Checked || _tBoth.Checked;
        bool names = _chkNames.Checked;

        var sb = new StringBuilder();
        foreach (var it in _items)
        {
            if (!it.HasLinks) continue;
            if (names) sb.AppendLine(it.DisplayName);
            // Empty or missing URLs are skipped, so an item with only a short URL produces no line
            // in full mode.
            if (full && !string.IsNullOrEmpty(it.FullUrl)) sb.AppendLine(it.FullUrl);
            if (shortU && !string.IsNullOrEmpty(it.ShortUrl)) sb.AppendLine(it.ShortUrl);
            // A blank line separates entries when names are shown or both URLs are listed, keeping
            // each group readable. Single-URL output without names stays one link per line.
            if (names || _tBoth.Checked) sb.AppendLine();
        }
        // TrimEnd removes the trailing blank separator and whitespace, then exactly one newline is
        // appended. With no linked items, the result is just a newline, never an empty string.
        return sb.ToString().TrimEnd() + Environment.NewLine;
    }

    private void Render() => _out.Text = BuildText();

    private void CopyToClipboard()
    {
        try
        {
            // Clipboard errors, such as another process holding the clipboard, reach the catch
            // below and are shown as a warning instead of crashing the dialog.
            Clipboard.SetText(BuildText());
            MessageBox.Show(this, "Links copied to the clipboard.", "Mirrored.to Uploader", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not access the clipboard: " + ex.Message, "Mirrored.to Uploader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void SaveToFile()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Save links",
            Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = $"mirrored_links_{DateTime.Now:yyyyMMdd_HHmm}.txt",
            InitialDirectory = Directory.Exists(_settings.Settings.LastExportFolder) ? _settings.Settings.LastExportFolder : "",
        };
        // Cancelling the dialog returns before anything is written or saved.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            File.WriteAllText(dlg.FileName, BuildText(), new UTF8Encoding(false));
            // GetDirectoryName can return null for a root path; that case is stored as an empty
            // string.
            _settings.Settings.LastExportFolder = Path.GetDirectoryName(dlg.FileName) ?? "";
            // A failure to persist settings is swallowed, so a file that was written still reports
            // success.
            try { _settings.Save(); } catch { /* ignored */ }
            MessageBox.Show(this, "Links saved to:\n" + dlg.FileName, "Mirrored.to Uploader", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not save the file: " + ex.Message, "Mirrored.to Uploader", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
