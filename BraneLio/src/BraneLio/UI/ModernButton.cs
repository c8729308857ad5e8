/*
 * Provides two owner-drawn WinForms controls: a rounded button whose colors come from its kind,
 * toggle state and mouse state, and a sidebar navigation item with an optional count badge. Mouse,
 * enable and text events only update flags and call Invalidate; all drawing happens in OnPaint.
 * For the button, OnPaint asks Palette for fill, border and text colors and skips any that are
 * Color.Empty. GetPreferredSize and OnPaint use the same glyph width, gap and text measurement, so
 * a button sized by FitToContent holds its content.
 */
using System.Drawing.Drawing2D;

namespace BraneLio.UI;

/// <summary>
/// Owner-drawn button with semantic kinds, keyboard focus ring,
/// pressed/hover/disabled states and optional Segoe Fluent Icons glyph.
/// </summary>
internal class ModernButton : Button
{
    private ButtonKind _kind = ButtonKind.Secondary;
    /// <summary>
    /// Set only by the mouse handlers below and read only by Palette.
    /// </summary>
    private bool _hover, _pressed;
    /// <summary>
    /// _checked changes the colors only while _toggle is true.
    /// </summary>
    private bool _checked, _toggle;
    private string? _glyph;

    public ModernButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        UseMnemonic = false;
        Font = Theme.BodySemibold;
        Cursor = Cursors.Hand;
        Size = new Size(Theme.S(100), Theme.S(34));
    }

    /// <summary>
    /// Sizes the button once; later Text or Glyph changes only repaint, so call FitToContent again
    /// to resize.
    /// </summary>
    public ModernButton(string text, string? glyph = null, ButtonKind kind = ButtonKind.Secondary)
        : this()
    {
        Text = text;
        _glyph = glyph;
        _kind = kind;
        FitToContent();
    }

    public ButtonKind Kind { get => _kind; set { _kind = value; Invalidate(); } }
    public string? Glyph { get => _glyph; set { _glyph = value; Invalidate(); } }

    /// <summary>Toggle buttons (e.g. password reveal) keep a pressed state and use the checked colors.</summary>
    public bool IsToggle { get => _toggle; set { _toggle = value; Invalidate(); } }
    public bool Checked { get => _checked; set { _checked = value; Invalidate(); } }

    /// <summary>Size the button to its content (keeps all languages' labels fully visible).</summary>
    public void FitToContent()
    {
        Size = GetPreferredSize(Size.Empty);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Height is fixed and proposedSize is ignored.
        int h = Theme.S(34);
        bool hasText = !string.IsNullOrEmpty(Text);
        bool hasGlyph = Theme.HasGlyphs && !string.IsNullOrEmpty(_glyph);
        // A button without text is a square, with any glyph centered by OnPaint.
        if (!hasText) return new Size(h, h);
        // Side padding is 13 with a glyph and 16 without. For example, if S returns its argument,
        // a 60-wide text gives 16*2+60 = 92, or 13*2+60+16+8 = 110 with a glyph.
        int w = Theme.S(hasGlyph ? 13 : 16) * 2
              + TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        if (hasGlyph) w += Theme.S(16) + Theme.S(8);
        return new Size(w, h);
    }

    private (Color fill, Color border, Color fore) Palette()
    {
        // A toggle ignores Kind: checked draws as Primary, unchecked as Ghost.
        var k = _toggle ? (_checked ? ButtonKind.Primary : ButtonKind.Ghost) : _kind;
        // Disabled colors ignore hover and pressed; Ghost draws no fill or border, Secondary keeps
        // its border, and other kinds get a Track fill.
        if (!Enabled)
        {
            return k switch
            {
                ButtonKind.Secondary => (Theme.Surface, Theme.Border, Theme.TextSubtle),
                ButtonKind.Ghost => (Color.Empty, Color.Empty, Theme.TextSubtle),
                _ => (Theme.Track, Color.Empty, Theme.TextSubtle)
            };
        }
        // Pressed wins over hover. Secondary is the only enabled kind with a border, which turns
        // Primary on hover.
        return k switch
        {
            ButtonKind.Primary => (_pressed ? Theme.PrimaryPressed : _hover ? Theme.PrimaryHover : Theme.Primary, Color.Empty, Color.White),
            ButtonKind.Success => (_pressed ? Theme.SuccessPressed : _hover ? Theme.SuccessHover : Theme.Success, Color.Empty, Color.White),
            ButtonKind.Danger => (_pressed ? Theme.DangerPressed : _hover ? Theme.DangerHover : Theme.Danger, Color.Empty, Color.White),
            ButtonKind.Ghost => (_pressed ? Theme.PrimaryLight2 : _hover ? Theme.PrimaryLight : Color.Empty, Color.Empty, Theme.Primary),
            _ => (_pressed ? Theme.Pressed : _hover ? Theme.SurfaceAlt : Theme.Surface,
                  _hover ? Theme.Primary : Theme.BorderStrong, Theme.Text)
        };
    }

    /// <summary>
    /// Left empty because OnPaint clears the whole client area itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs pevent) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing with the parent's color makes the corners outside the rounded path match the
        // background.
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var (fill, border, fore) = Palette();
        // The half-pixel inset keeps the 1-pixel outline on pixel centers and inside the bounds.
        using (var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Theme.S(6)))
        {
            if (!fill.IsEmpty)
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            if (!border.IsEmpty)
                using (var p = new Pen(border)) g.DrawPath(p, path);
        }

        bool hasText = !string.IsNullOrEmpty(Text);
        bool hasGlyph = Theme.HasGlyphs && !string.IsNullOrEmpty(_glyph);
        int glyphW = hasGlyph ? Theme.S(16) : 0;
        int gap = hasGlyph && hasText ? Theme.S(8) : 0;
        int textW = hasText ? TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width : 0;
        int total = glyphW + gap + textW;
        // Centers glyph, gap and text as one group, but never closer than S(6) to the left edge.
        // With Width 110 and total 16+8+60 = 84, x = 13.
        int x = Math.Max(Theme.S(6), (Width - total) / 2);

        if (hasGlyph)
            Theme.DrawGlyph(g, _glyph!, new Rectangle(x, 0, glyphW, Height), fore, 11f);
        if (hasText)
        {
            int tx = x + glyphW + gap;
            // The text box is clipped to the space right of tx, so a too-narrow button ends the
            // text with an ellipsis.
            var tr = new Rectangle(tx, 0, Math.Max(0, Math.Min(textW + Theme.S(4), Width - tx)), Height);
            TextRenderer.DrawText(g, Text, Font, tr, fore,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        // The semi-transparent inner ring shows only when the focus came with keyboard cues
        // enabled.
        if (Focused && ShowFocusCues)
        {
            using var fp = new Pen(Color.FromArgb(150, Theme.Primary), 1.5f);
            using var r = Theme.RoundedRect(new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 5.5f), Theme.S(5));
            g.DrawPath(fp, r);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears pressed, so dragging off the button while the mouse is down drops the
    /// pressed look.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs mevent)
    {
        // Only the left button shows the pressed state; any button release clears it.
        if (mevent.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        base.OnMouseDown(mevent);
    }
    protected override void OnMouseUp(MouseEventArgs mevent) { _pressed = false; Invalidate(); base.OnMouseUp(mevent); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
}

/// <summary>Sidebar navigation item: icon + label + optional count badge.</summary>
internal sealed class NavButton : Control
{
    private bool _hover, _selected;
    private int _badge;

    public NavButton(string text, string glyph, bool compact = false)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Text = text;
        Glyph = glyph;
        Compact = compact;
        Cursor = Cursors.Hand;
        Font = compact ? Theme.Small : Theme.Body;
        BackColor = Theme.Surface;
        Height = Theme.S(compact ? 36 : 42);
    }

    public string Glyph { get; set; }
    public bool Compact { get; }

    /// <summary>
    /// The Selected and Badge setters repaint only when the value actually changes.
    /// </summary>
    public bool Selected { get => _selected; set { if (_selected != value) { _selected = value; Invalidate(); } } }

    public int Badge { get => _badge; set { if (_badge != value) { _badge = value; Invalidate(); } } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The highlight box is inset 10 on each side and 2 top and bottom inside the control.
        var rect = new RectangleF(Theme.S(10), Theme.S(2), Width - Theme.S(20), Height - Theme.S(4));
        var bg = _selected ? Theme.PrimaryLight : (_hover ? Theme.SurfaceAlt : Color.Empty);
        if (!bg.IsEmpty)
            Theme.FillRounded(g, bg, rect, Theme.S(8));
        // A 3-wide bar at the left edge of the highlight, inset 9 from its top and bottom.
        if (_selected)   // active indicator
            Theme.FillRounded(g, Theme.Primary, new RectangleF(rect.X, rect.Y + Theme.S(9), Theme.S(3), rect.Height - Theme.S(18)), Theme.S(2));

        // Unselected compact items use the more muted text color.
        var fore = _selected ? Theme.Primary : (Compact ? Theme.TextMuted : Theme.TextSecondary);
        var iconRect = new Rectangle((int)rect.X + Theme.S(12), 0, Theme.S(20), Height);
        Theme.DrawGlyph(g, Glyph, iconRect, fore, Compact ? 10.5f : 12f);

        var font = _selected ? Theme.BodySemibold : Font;
        // The text runs from 12 past the icon to 16 before the highlight's right edge; the badge,
        // if any, is drawn over this area.
        var textRect = new Rectangle(iconRect.Right + Theme.S(12), 0, (int)rect.Right - iconRect.Right - Theme.S(16), Height);
        TextRenderer.DrawText(g, Text, font, textRect, _selected ? Theme.Text : fore,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix |
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        // A zero or negative count draws no badge.
        if (_badge > 0)
        {
            // Counts above 99 show as "99+".
            string num = _badge > 99 ? "99+" : _badge.ToString();
            int w = TextRenderer.MeasureText(num, Theme.SmallSemibold, Size.Empty, TextFormatFlags.NoPadding).Width;
            // The pill is at least 22 wide, otherwise text width plus 12; a radius of half the
            // height gives round ends.
            int bw = Math.Max(Theme.S(22), w + Theme.S(12));
            int bh = Theme.S(20);
            var badge = new RectangleF(rect.Right - bw - Theme.S(10), (Height - bh) / 2f, bw, bh);
            Theme.FillRounded(g, _selected ? Theme.Primary : Theme.Track, badge, bh / 2f);
            TextRenderer.DrawText(g, num, Theme.SmallSemibold, Rectangle.Round(badge),
                _selected ? Color.White : Theme.TextSecondary,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
}
