using System.Drawing.Drawing2D;

namespace BraneLio.UI;

/// <summary>
/// White rounded card with a header (glyph + title) and spacing-based 16dp content padding.
/// Children are stacked in ONE vertical flow (no stacked Dock=Top controls) so arbitrary
/// parent margins/padding can never overlap. Add() with Full=false lets a control keep its
/// own width (e.g. buttons shrink-wrapped to their text); Indent shifts it right.
/// </summary>
internal class CardPanel : Panel
{
    private sealed class Entry
    {
        public required Control Control;
        public int Indent;
        public bool Fill;
        public bool Full = true;
        /// <summary>
        /// A value of 0 or more replaces Spacing before this item; it is ignored on the first shown
        /// item.
        /// </summary>
        public int SpaceBefore = -1;   // extra gap before this item (detached caption); -1 = normal
        public bool Shown = true;      // hidden entries are skipped and take no space
    }

    private readonly List<Entry> _entries = new();
    private string? _title;
    private string? _note;
    private string? _glyph;
    private bool _inLayout;

    public CardPanel(string? title = null, string? glyph = null)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
        _title = title;
        _glyph = glyph;
        Spacing = Theme.S(10);
    }

    /// <summary>Grow to content height on layout — only for cards whose content height is fixed
    /// (no Fill/Separator items), where a one-time measure can never go stale as other cards change.</summary>
    public bool AutoHeight { get; set; }
    public int Spacing { get; set; }
    public int ContentPadding => Theme.S(16);

    public int ContentTop => string.IsNullOrEmpty(_title) ? ContentPadding : Theme.S(54);

    public string? Title
    {
        get => _title;
        set { _title = value; Invalidate(); PerformLayout(); }
    }

    /// <summary>Thin muted text right-aligned in the header (used as a data-freshness indicator).</summary>
    public string? HeaderNote
    {
        get => _note;
        // Only the header strip is repainted, since the note is drawn there and nothing needs
        // relayout.
        set { if (_note != value) { _note = value; Invalidate(new Rectangle(0, 0, Width, ContentTop)); } }
    }

    /// <summary>Add a child to the card's vertical flow. <paramref name="full"/>=false keeps the
    /// child's own width (aligned left; <paramref name="indent"/> shifts it right).
    /// <paramref name="fill"/>=true gives the child all remaining vertical space (at most one).</summary>
    public T Add<T>(T control, bool full = true, int indent = 0, int spaceBefore = -1, bool fill = false)
        where T : Control
    {
        _entries.Add(new Entry { Control = control, Full = full, Indent = indent, SpaceBefore = spaceBefore, Fill = fill });
        Controls.Add(control);
        PerformLayout();
        return control;
    }

    /// <summary>Show/hide a child; hidden entries take no space and never affect layout.</summary>
    public void SetShown(Control c, bool shown)
    {
        // Controls not added through Add are ignored.
        var entry = _entries.FirstOrDefault(x => x.Control == c);
        if (entry is null) return;
        // Visible is set even when the flag is unchanged, so the control state follows the
        // request; layout runs only on a real change.
        c.Visible = shown;
        if (entry.Shown == shown) return;
        entry.Shown = shown;
        PerformLayout();
    }

    /// <summary>Re-measure (e.g. a WrapLabel's text changed).</summary>
    public void Relayout() => PerformLayout();

    // Single vertical layout used by both measuring and placing:
    //   y = topPad; for each child: gap + height (Fill child takes the remainder)
    //   height = y + bottomPad;  children sit at width-32 (minus indent).
    private int Arrange(int width, bool place, int availableHeight)
    {
        int p = ContentPadding;
        // Body width is the card width minus 16 padding per side, but never below 40, so very
        // narrow cards still measure sensibly.
        int bodyW = Math.Max(Theme.S(40), width - p * 2);
        var shown = _entries.Where(e => e.Shown).ToList();
        var heights = new int[shown.Count];
        int total = 0, fillIdx = -1;
        for (int i = 0; i < shown.Count; i++)
        {
            var e = shown[i];
            if (i > 0) total += e.SpaceBefore >= 0 ? e.SpaceBefore : Spacing;
            // Only the first Fill entry gets the remaining height; any later Fill entry keeps a
            // height of zero. Its gap is still counted before the remainder is computed.
            if (e.Fill && fillIdx < 0) { fillIdx = i; continue; }
            heights[i] = PreferredHeight(e, bodyW - e.Indent);
            total += heights[i];
        }
        int top = ContentTop;
        if (fillIdx >= 0)
        {
            // Fill takes whatever is left after header, fixed items and bottom padding, with at
            // least 60. Example at 100%: height 400, top 54, padding 16, others 200 gives 130.
            heights[fillIdx] = Math.Max(Theme.S(60), availableHeight - top - p - total);
            total += heights[fillIdx];
        }
        if (place)
        {
            int y = top;
            for (int i = 0; i < shown.Count; i++)
            {
                var e = shown[i];
                if (i > 0) y += e.SpaceBefore >= 0 ? e.SpaceBefore : Spacing;
                int avail = bodyW - e.Indent;
                int w = (e.Full || e.Fill) ? avail : Math.Min(avail, PreferredWidth(e));
                e.Control.SetBounds(p + e.Indent, y, w, heights[i]);
                y += heights[i];
            }
        }
        // The returned height is what AutoHeight uses: header area, stacked content and bottom
        // padding.
        return top + total + p;
    }

    private static int PreferredHeight(Entry e, int width) => e.Control switch
    {
        WrapLabel wl => wl.HeightForWidth(width),
        FormRow fr => fr.RowHeight,
        _ => e.Control.AutoSize ? e.Control.GetPreferredSize(new Size(width, 0)).Height : e.Control.Height
    };

    private static int PreferredWidth(Entry e) =>
        e.Control.AutoSize ? e.Control.GetPreferredSize(Size.Empty).Width : e.Control.Width;

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // _inLayout blocks re-entry because changing Height or child bounds raises layout events
        // again.
        if (_inLayout || Width <= 0 || _entries.Count == 0) return;
        _inLayout = true;
        try
        {
            if (AutoHeight)
            {
                // The measuring pass passes an available height of 0, so a Fill item would only
                // count as 60; that is why AutoHeight suits fixed-content cards.
                int needed = Arrange(Width, false, 0);
                if (Height != needed) Height = needed;
            }
            Arrange(Width, true, Height);
        }
        finally { _inLayout = false; }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the parent colour makes the corners outside the rounded rectangle blend into
        // the page.
        g.Clear(Parent?.BackColor ?? Theme.PageBg);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.S(10));
        using (var b = new SolidBrush(BackColor)) g.FillPath(b, path);
        using var p = new Pen(Theme.Border);
        g.DrawPath(p, path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (string.IsNullOrEmpty(_title)) return;

        var g = e.Graphics;
        int p = ContentPadding;
        int headerH = Theme.S(14);
        int iconSize = Theme.S(28);
        int x = p;
        if (Theme.HasGlyphs && !string.IsNullOrEmpty(_glyph))
        {
            var iconRect = new Rectangle(x, headerH, iconSize, iconSize);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(Theme.PrimaryLight)) g.FillEllipse(b, iconRect);
            Theme.DrawGlyph(g, _glyph!, iconRect, Theme.Primary, 10f);
            x += iconSize + Theme.S(10);
        }
        int noteW = string.IsNullOrEmpty(_note)
            ? 0 : TextRenderer.MeasureText(_note, Theme.Small).Width + Theme.S(8);
        TextRenderer.DrawText(g, _title, Theme.CardTitle,
            new Rectangle(x, headerH, Math.Max(0, Width - x - p - noteW), iconSize), Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix |
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        if (noteW > 0)
            TextRenderer.DrawText(g, _note, Theme.Small,
                new Rectangle(Width - p - noteW, headerH, noteW, iconSize), Theme.TextMuted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine |
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}

/// <summary>Muted wrapping label. Measures its own height for a given width (used by CardPanel).</summary>
internal sealed class WrapLabel : Label
{
    public WrapLabel(string text = "", Font? font = null, Color? color = null)
    {
        AutoSize = false;
        UseMnemonic = false;
        Text = text;
        Font = font ?? Theme.Small;
        ForeColor = color ?? Theme.TextMuted;
    }

    public int HeightForWidth(int width)
    {
        // Empty text still takes 2, which keeps a detached caption slot from collapsing to
        // nothing.
        if (string.IsNullOrEmpty(Text)) return Theme.S(2);
        // The height is unlimited so WordBreak reports the full wrapped height; the width has a
        // floor of 20. TextBoxControl matches how a Label wraps.
        return TextRenderer.MeasureText(Text, Font, new Size(Math.Max(Theme.S(20), width), int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + Theme.S(2);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        (Parent as CardPanel)?.Relayout();
    }
}

/// <summary>Settings row: fixed-width muted label on the left + controls laid out left-to-right
/// with an 8dp gap (the WinUI SettingsCard pattern). No Dock docking, so controls keep
/// their own heights and equal-width controls can never overlap.</summary>
internal sealed class FormRow : Panel
{
    private readonly Label _label;
    private readonly List<Control> _controls = new();
    private Control? _stretch;

    public static int LabelWidth => Theme.S(132);

    public FormRow(string label, params Control[] controls)
    {
        _label = new Label
        {
            Text = label, AutoSize = false, Font = Theme.Body, ForeColor = Theme.TextSecondary,
            TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, AutoEllipsis = true
        };
        Controls.Add(_label);
        foreach (var c in controls) { _controls.Add(c); Controls.Add(c); }
        // Height is fixed once from the controls given here; later changes to their heights update
        // RowHeight but not this panel's Height.
        Height = RowHeight;
    }

    /// <summary>Make <paramref name="c"/> absorb the row's remaining width (the label's sibling field).</summary>
    public FormRow Stretch(Control c)
    {
        _stretch = c;
        PerformLayout();
        return this;
    }

    private bool HasLabel => !string.IsNullOrEmpty(_label.Text);

    /// <summary>
    /// At least 32 high, otherwise the tallest child.
    /// </summary>
    public int RowHeight => Math.Max(Theme.S(32), _controls.Count == 0 ? 0 : _controls.Max(c => c.Height));

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int rowH = Height;
        int gap = Theme.S(8);
        int x = HasLabel ? LabelWidth : 0;

        // An empty label is hidden and its column dropped, so the controls start at the left edge.
        _label.Visible = HasLabel;   // empty label keeps no dead margin
        if (HasLabel) _label.SetBounds(0, 0, LabelWidth - gap, rowH);

        int fixedW = _controls.Where(c => c != _stretch).Sum(c => c.Width) + gap * Math.Max(0, _controls.Count - 1);
        // The stretch control gets the leftover width but at least 60, so in a narrow row controls
        // can run past the right edge. If no control is stretched, this value is never used.
        int stretchW = Math.Max(Theme.S(60), Width - x - fixedW);

        foreach (var c in _controls)
        {
            int w = c == _stretch ? stretchW : c.Width;
            // Each control keeps its own height and is centred vertically; the Math.Max keeps a
            // child taller than the row pinned to the top.
            c.SetBounds(x, Math.Max(0, (rowH - c.Height) / 2), w, c.Height);
            x += w + gap;
        }
    }
}
