using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace FreeVpn;

/// Главный экран: панель подключения и список серверов, нарисованные вручную.
internal sealed class RalraniaView : Control
{
    public static readonly Color Background = Color.FromArgb(13, 20, 30);
    public static readonly Color Muted = Color.FromArgb(138, 152, 170);
    private static readonly Color Card = Color.FromArgb(24, 35, 48);
    private static readonly Color Accent = Color.FromArgb(52, 140, 245);
    private static readonly Color Good = Color.FromArgb(46, 196, 128);
    private static readonly Color Amber = Color.FromArgb(240, 170, 60);
    private static readonly Color Warn = Color.FromArgb(255, 120, 124);
    private static readonly StringFormat Middle = new(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
    private static readonly StringFormat Wrapped = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    private static readonly StringFormat Start = new(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
    private static readonly StringFormat End = new(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

    private const float RowHeight = 64, RowGap = 8;
    private readonly Dictionary<(float Size, FontStyle Style), Font> fonts = new();
    private readonly SolidBrush brush = new(Color.White);
    private readonly Pen pen = new(Color.White) { StartCap = LineCap.Round, EndCap = LineCap.Round };
    private readonly List<(RectangleF Area, Action Click)> hits = new();
    private float s = 1, fontScale = -1, scroll, maxScroll;
    private long frame;
    private string renderedTimer = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Loading { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public long DownloadSpeed { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public long UploadSpeed { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ConnectionAvailable { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AutoMode { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public List<Profile> Profiles { get; set; } = [];
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool WhitelistActive { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? SelectedId { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public VpnState State { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool AnimateBackground { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Checking { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTime? ConnectedAt { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Notice { get; set; } = "";
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Cached { get; set; }
    public Dictionary<string, int?> Delays { get; } = new();

    public event Func<Task>? ToggleRequested, PingRequested, SettingsRequested, SupportRequested;
    public event Func<bool, Task>? ModeRequested;
    public event Action<string>? ProfileSelected;

    public RalraniaView()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Background;
        ForeColor = Color.White;
    }

    public static float DesktopZoom(int width, int height) =>
        Math.Clamp(Math.Min(width / 660f, height / 780f), 1f, 1.3f);

    public bool AdvanceAnimation()
    {
        frame++;
        bool busy = State is VpnState.Connecting or VpnState.Disconnecting || Checking || Loading;
        return AnimateBackground || busy || TimerText() != renderedTimer;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The zoom is chosen from the DPI-independent size, then both factors scale the drawing.
        float dpi = DeviceDpi / 96f;
        float zoom = DesktopZoom((int)(ClientSize.Width / dpi), (int)(ClientSize.Height / dpi));
        // Steps of 0.05 keep the font cache from being rebuilt on every pixel of a window resize.
        float scale = dpi * MathF.Round(zoom * 20) / 20;
        RenderDesktop(e.Graphics, ClientSize.Width, ClientSize.Height, scale);
    }

    public void RenderDesktop(Graphics g, int width, int height, float scale)
    {
        s = Math.Max(0.1f, scale);
        if (s != fontScale)
        {
            foreach (var font in fonts.Values) font.Dispose();
            fonts.Clear();
            fontScale = s;
        }
        hits.Clear();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        float w = width / s, h = height / s;
        g.Clear(Background);
        if (AnimateBackground) DrawWaves(g, w, h);

        Write(g, "ElraVex", 26, FontStyle.Bold, Color.White, R(28, 18, 300, 44), Start);
        var support = R(w - 28 - 44, 18, 44, 44);
        var settings = R(w - 28 - 44 - 12 - 44, 18, 44, 44);
        FillRound(g, settings, 22 * s, Card);
        FillRound(g, support, 22 * s, Card);
        DrawGear(g, settings);
        Write(g, "?", 19, FontStyle.Bold, Color.White, support, Middle);
        Hit(settings, () => _ = SettingsRequested?.Invoke());
        Hit(support, () => _ = SupportRequested?.Invoke());

        bool wide = w >= 900;
        float panelX = 28, panelW = wide ? Math.Min(440, w * 0.4f) : w - 56, top = 84;
        if (wide) FillRound(g, R(panelX, top, panelW, h - top - 28), 20 * s, Color.FromArgb(200, Card));
        float bottom = DrawPanel(g, panelX, panelW, top + (wide ? 24 : 4), h - top - 76, wide);
        if (wide) DrawList(g, panelX + panelW + 28, top, w - panelX - panelW - 56, h - top - 28);
        else DrawList(g, 28, bottom + 12, w - 56, Math.Max(RowHeight + 60, h - bottom - 40));
        renderedTimer = TimerText();
    }

    private List<(string Text, Color Color)> Messages()
    {
        var messages = new List<(string Text, Color Color)>();
        if (State == VpnState.Connected && !ConnectionAvailable) messages.Add(("Нет подключения к интернету", Warn));
        if (WhitelistActive) messages.Add(("Обнаружены ограничения сети: показаны серверы обхода", Amber));
        if (Notice.Length > 0) messages.Add((Notice, Warn));
        if (Cached) messages.Add(("Показан сохранённый список серверов", Muted));
        if (Loading) messages.Add(("Загрузка серверов…", Muted));
        return messages;
    }

    private float DrawPanel(Graphics g, float x, float width, float y, float height, bool wide)
    {
        float cx = x + width / 2;
        var messages = Messages();
        // In the wide card the content is centred vertically, leaving about 26 units per message.
        float content = 44 + 40 + 8 + 180 + 22 + 28 + (State == VpnState.Connected ? 40 : 0) + 68 + messages.Count * 26;
        if (wide) y += Math.Max(0, (height - content) / 2);
        // Mode switch: two equal segments, the current mode lit.
        var mode = R(cx - 130, y, 260, 44);
        FillRound(g, mode, 22 * s, Color.FromArgb(18, 28, 40));
        string[] labels = ["Ручной", "Авто"];
        for (int i = 0; i < 2; i++)
        {
            var segment = R(cx - 130 + i * 130 + 4, y + 4, 122, 36);
            bool lit = AutoMode == (i == 1);
            if (lit) FillRound(g, segment, 18 * s, Accent);
            Write(g, labels[i], 14, FontStyle.Bold, lit ? Color.White : Muted, segment, Middle);
            bool automatic = i == 1;
            Hit(segment, () => _ = ModeRequested?.Invoke(automatic));
        }
        y += 44 + (wide ? 40 : 24);

        // Connect button with a pulse and spinner while the state changes.
        float d = wide ? 180 : 148, r = d / 2, by = y + 8;
        bool busy = State is VpnState.Connecting or VpnState.Disconnecting;
        Color fill = State switch
        {
            VpnState.Connected => Good,
            VpnState.Disconnected => Accent,
            _ => Amber
        };
        float pulse = busy ? 6 + 5 * MathF.Sin(frame * 0.12f) : 6;
        brush.Color = Color.FromArgb(busy ? 60 : 40, fill);
        g.FillEllipse(brush, R(cx - r - pulse, by - pulse, d + pulse * 2, d + pulse * 2));
        brush.Color = fill;
        var circle = R(cx - r, by, d, d);
        g.FillEllipse(brush, circle);
        if (busy)
            g.DrawArc(P(Color.White, 4), R(cx - r - 14, by - 14, d + 28, d + 28), frame * 6 % 360, 80);
        float iy = by + d * 0.3f;
        g.DrawArc(P(Color.White, 4), R(cx - 14, iy - 14, 28, 28), -60, 300);
        g.DrawLine(P(Color.White, 4), cx * s, (iy - 20) * s, cx * s, (iy - 2) * s);
        string caption = State switch
        {
            VpnState.Connecting => "Подключение…",
            VpnState.Connected => "Отключить",
            VpnState.Disconnecting => "Отключение…",
            _ => "Подключить"
        };
        Write(g, caption, 16, FontStyle.Bold, Color.White, R(cx - r + 8, by + d * 0.5f, d - 16, 36), Middle);
        Hit(circle, () => _ = ToggleRequested?.Invoke());
        y = by + d + 22;

        string server = Profiles.FirstOrDefault(p => p.Id == SelectedId)?.DisplayName ?? "сервер не выбран";
        string line = State switch
        {
            VpnState.Connecting => "Подключаемся · " + server,
            VpnState.Connected => "Подключено · " + server,
            VpnState.Disconnecting => "Отключаемся · " + server,
            _ => "Не подключено · " + server
        };
        Write(g, line, 15, FontStyle.Regular, State == VpnState.Connected ? Good : Muted, R(x + 12, y, width - 24, 24), Middle);
        y += 28;
        if (State == VpnState.Connected)
        {
            Write(g, TimerText(), 26, FontStyle.Bold, Color.White, R(x, y, width, 36), Middle);
            y += 40;
        }

        // Speeds side by side.
        float cardW = Math.Min(170, (width - 12) / 2);
        (string Label, long Value)[] speeds = [("↓ Загрузка", DownloadSpeed), ("↑ Отдача", UploadSpeed)];
        for (int i = 0; i < 2; i++)
        {
            float left = cx - cardW - 6 + i * (cardW + 12);
            FillRound(g, R(left, y, cardW, 56), 14 * s, Color.FromArgb(32, 46, 62));
            Write(g, speeds[i].Label, 12, FontStyle.Regular, Muted, R(left + 14, y + 6, cardW - 20, 20), Start);
            Write(g, Speed(speeds[i].Value), 16, FontStyle.Bold, Color.White, R(left + 14, y + 26, cardW - 20, 24), Start);
        }
        y += 68;

        foreach (var (text, color) in messages)
        {
            var font = FontOf(13, FontStyle.Regular);
            float lineH = g.MeasureString(text, font, (int)((width - 24) * s), Wrapped).Height / s + 4;
            Write(g, text, 13, FontStyle.Regular, color, R(x + 12, y, width - 24, lineH), Wrapped);
            y += lineH + 2;
        }
        return y;
    }

    private void DrawList(Graphics g, float x, float y, float width, float height)
    {
        Write(g, "Серверы", 18, FontStyle.Bold, Color.White, R(x, y, 200, 40), Start);
        if (Loading)
            g.DrawArc(P(Accent, 2.5f), R(x + 100, y + 12, 16, 16), frame * 8 % 360, 270);
        var ping = R(x + width - 180, y + 2, 180, 36);
        FillRound(g, ping, 18 * s, Checking ? Color.FromArgb(34, 52, 72) : Card);
        if (Checking)
            g.DrawArc(P(Accent, 2.5f), R(x + width - 168, y + 12, 16, 16), frame * 8 % 360, 270);
        Write(g, Checking ? "Проверка…" : "Проверить пинг", 13, FontStyle.Bold, Color.White, ping, Middle);
        Hit(ping, () => _ = PingRequested?.Invoke());

        var area = R(x, y + 52, width, height - 52);
        float viewH = height - 52;
        float content = Profiles.Count * (RowHeight + RowGap) - RowGap;
        maxScroll = Math.Max(0, content - viewH);
        scroll = Math.Clamp(scroll, 0, maxScroll);
        if (Profiles.Count == 0)
        {
            if (!Loading) Write(g, "Нет доступных серверов", 14, FontStyle.Regular, Muted, area, Middle);
            return;
        }
        var saved = g.Save();
        // A little extra room keeps the selected row's border from being cut at the edges.
        g.SetClip(RectangleF.Inflate(area, 2 * s, 2 * s));
        float rowW = width - (maxScroll > 0 ? 12 : 0);
        for (int i = 0; i < Profiles.Count; i++)
        {
            float top = y + 52 + i * (RowHeight + RowGap) - scroll;
            if (top + RowHeight < y + 52 || top > y + height) continue;
            DrawRow(g, Profiles[i], R(x, top, rowW, RowHeight), area);
        }
        if (maxScroll > 0)
        {
            float thumb = Math.Max(32, viewH * viewH / content);
            FillRound(g, R(x + width - 5, y + 52 + (viewH - thumb) * scroll / maxScroll, 5, thumb), 2.5f * s, Color.FromArgb(70, 88, 110));
        }
        g.Restore(saved);
    }

    private void DrawRow(Graphics g, Profile profile, RectangleF row, RectangleF area)
    {
        bool selected = profile.Id == SelectedId;
        FillRound(g, row, 14 * s, selected ? Color.FromArgb(28, 54, 86) : Card);
        if (selected)
        {
            using var border = SettingsDraw.Round(row, 14 * s);
            g.DrawPath(P(Accent, 1.5f), border);
        }
        float left = row.X + 16 * s;
        if (FlagAssets.Get(profile.CountryCode) is Image flag)
        {
            float fh = 20 * s, fw = fh * flag.Width / Math.Max(1, flag.Height);
            g.DrawImage(flag, left, row.Y + (row.Height - fh) / 2, fw, fh);
            left += fw + 12 * s;
        }
        bool known = Delays.TryGetValue(profile.Id, out int? delay);
        (string text, Color color) = delay switch
        {
            null => (known ? "…" : "", Muted),
            < 0 => ("нет ответа", Warn),
            < 300 => ($"{delay} мс", Good),
            < 800 => ($"{delay} мс", Amber),
            _ => ($"{delay} мс", Warn)
        };
        float delayW = 96 * s, textW = row.Right - 16 * s - delayW - left;
        Write(g, text, 13, FontStyle.Bold, color, new RectangleF(row.Right - 16 * s - delayW, row.Y, delayW, row.Height), End);
        string description = profile.Description;
        if (description.Length == 0)
            Write(g, profile.DisplayName, 15, FontStyle.Bold, Color.White, new RectangleF(left, row.Y, textW, row.Height), Start);
        else
        {
            Write(g, profile.DisplayName, 15, FontStyle.Bold, Color.White, new RectangleF(left, row.Y + 8 * s, textW, 24 * s), Start);
            Write(g, description, 12, FontStyle.Regular, Muted, new RectangleF(left, row.Y + 32 * s, textW, 22 * s), Start);
        }
        string id = profile.Id;
        Hit(RectangleF.Intersect(row, area), () => ProfileSelected?.Invoke(id));
    }

    private void DrawWaves(Graphics g, float w, float h)
    {
        float t = frame * 0.02f;
        var points = new PointF[(int)(w / 24) + 4];
        for (int k = 0; k < 3; k++)
        {
            float baseY = h * (0.58f + 0.13f * k), amplitude = 22 + 8 * k;
            for (int i = 0; i < points.Length - 2; i++)
            {
                float px = i * 24;
                points[i] = new PointF(px * s, (baseY + MathF.Sin(px / 170 + t * (1 + 0.4f * k) + k * 1.7f) * amplitude) * s);
            }
            points[^2] = new PointF(w * s + 24 * s, h * s);
            points[^1] = new PointF(0, h * s);
            brush.Color = Color.FromArgb(14 + 4 * k, 60, 130, 220);
            g.FillPolygon(brush, points);
        }
        for (int i = 0; i < 9; i++)
        {
            // Fixed pseudo-random columns; each diamond rises slowly and fades in and out.
            float size = 8 + i % 4 * 4, dx = (i * 0.137f + 0.05f) % 1 * w;
            float dy = h - (frame * (0.25f + i % 3 * 0.1f) + i * 97) % (h + 40);
            int alpha = (int)(30 + 25 * MathF.Sin(frame * 0.03f + i));
            brush.Color = Color.FromArgb(alpha, 120, 190, 255);
            g.FillPolygon(brush, new[]
            {
                new PointF(dx * s, (dy - size) * s), new PointF((dx + size * 0.7f) * s, dy * s),
                new PointF(dx * s, (dy + size) * s), new PointF((dx - size * 0.7f) * s, dy * s)
            });
        }
    }

    private void DrawGear(Graphics g, RectangleF box)
    {
        float cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
        var p = P(Color.White, 3);
        for (int i = 0; i < 8; i++)
        {
            float a = i * MathF.PI / 4;
            g.DrawLine(p, cx + MathF.Cos(a) * 8 * s, cy + MathF.Sin(a) * 8 * s, cx + MathF.Cos(a) * 11 * s, cy + MathF.Sin(a) * 11 * s);
        }
        g.DrawEllipse(P(Color.White, 2.5f), cx - 7 * s, cy - 7 * s, 14 * s, 14 * s);
    }

    private string TimerText()
    {
        if (State != VpnState.Connected || ConnectedAt is not DateTime since) return "";
        var span = DateTime.UtcNow - since;
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    private static string Speed(long value) =>
        value >= 1024 * 1024 ? $"{value / 1048576.0:0.0} МБ/с"
        : value >= 1024 ? $"{value / 1024.0:0} КБ/с"
        : $"{Math.Max(0, value)} Б/с";

    private RectangleF R(float x, float y, float width, float height) => new(x * s, y * s, width * s, height * s);

    private Pen P(Color color, float width)
    {
        pen.Color = color;
        pen.Width = width * s;
        return pen;
    }

    private Font FontOf(float size, FontStyle style)
    {
        if (!fonts.TryGetValue((size, style), out var font))
            fonts[(size, style)] = font = new Font(RalraniaFonts.Family, size * s, style, GraphicsUnit.Pixel);
        return font;
    }

    private void Write(Graphics g, string text, float size, FontStyle style, Color color, RectangleF area, StringFormat format)
    {
        brush.Color = color;
        g.DrawString(text, FontOf(size, style), brush, area, format);
    }

    private void Hit(RectangleF area, Action click)
    {
        if (area.Width > 0 && area.Height > 0) hits.Add((area, click));
    }

    private void FillRound(Graphics g, RectangleF area, float radius, Color color)
    {
        using var path = SettingsDraw.Round(area, radius);
        brush.Color = color;
        g.FillPath(brush, path);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        foreach (var (area, click) in hits)
        {
            if (!area.Contains(e.Location)) continue;
            click();
            return;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = hits.Any(h => h.Area.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        scroll = Math.Clamp(scroll - e.Delta / 120f * (RowHeight + RowGap), 0, maxScroll);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var font in fonts.Values) font.Dispose();
            fonts.Clear();
            brush.Dispose();
            pen.Dispose();
        }
        base.Dispose(disposing);
    }
}
