/*
 * Shows an available client release and runs its download. The update button calls
 * ClientUpdate.Download, whose progress calls are moved onto the UI thread and shown in a bar; a
 * finished download switches to the ready state and raises Ready with the file's path. A mandatory
 * release shows a notice where the later button, which raises Dismissed, would otherwise be. Each
 * Show method sets the status and the showProgress flag, then calls SetButtons, which reruns
 * Arrange to stack the visible rows in a centred column.
 */
using System.Security.Cryptography;

namespace FreeVpn;

/// Экран обновления: описание версии, загрузка с прогрессом и запуск установщика.
internal sealed class UpdatePanel : UserControl
{
    private static readonly Color Warn = Color.FromArgb(255, 183, 185);
    private readonly ClientRelease release;
    /// <summary>
    /// Cancelled only in Dispose; StartDownload and Report test it to tell a stop caused by
    /// disposal from a real failure.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly Font titleFont = new("Segoe UI", 22, FontStyle.Bold);
    private readonly Label title = new() { Text = "Доступно обновление", TextAlign = ContentAlignment.MiddleCenter };
    private readonly Label version = new() { TextAlign = ContentAlignment.MiddleCenter };
    private readonly Label notes = new() { TextAlign = ContentAlignment.TopCenter };
    private readonly Label mandatory = new() { Text = "Это обязательное обновление", TextAlign = ContentAlignment.MiddleCenter };
    private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Visible = false };
    private readonly Label status = new() { TextAlign = ContentAlignment.TopCenter };
    private readonly Button update = new() { Text = "Обновить" };
    private readonly Button later = new() { Text = "Позже" };
    /// <summary>
    /// True while the progress bar row is shown and laid out: ShowProgress and ShowReady set it,
    /// ShowIdle and ShowError clear it.
    /// </summary>
    private bool showProgress;

    internal event Action<string>? Ready;
    internal event Action? Dismissed;

    public UpdatePanel(ClientRelease release)
    {
        this.release = release;
        Dock = DockStyle.Fill;
        BackColor = RalraniaView.Background;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 11);
        title.Font = titleFont;
        // Sizes are shown in mebibytes with one decimal, e.g. 1,572,864 bytes gives 1.5 in the
        // current culture's format; below 104,858 bytes a fixed text is shown instead.
        string size = release.Size < 104_858 ? "меньше 0,1 МБ" : $"{release.Size / 1048576.0:0.0} МБ";
        version.Text = $"Версия {release.Version} · {size}";
        version.ForeColor = RalraniaView.Muted;
        notes.Text = release.Notes;
        mandatory.ForeColor = Color.FromArgb(240, 170, 60);
        Style(update, Color.FromArgb(52, 140, 245));
        Style(later, Color.FromArgb(24, 35, 48));
        update.Click += (_, _) => StartDownload();
        later.Click += (_, _) => Dismissed?.Invoke();
        // Only one of mandatory and later is added below, so the other never joins Controls and
        // Dispose has to free it itself.
        Controls.AddRange([title, version, notes, progress, status, update]);
        if (release.Mandatory) Controls.Add(mandatory);
        else Controls.Add(later);
        ShowIdle();
    }

    private static void Style(Button button, Color color)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = color;
        button.ForeColor = Color.White;
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Puts the panel into one of the fixed sample states without downloading; any other string
    /// gives the idle state.
    /// </summary>
    public void PreviewState(string state)
    {
        switch (state)
        {
            case "downloading": ShowProgress(42); break;
            case "error": ShowError("Не удалось загрузить обновление: Файл обновления повреждён"); break;
            case "ready": ShowReady(); break;
            default: ShowIdle(); break;
        }
    }

    /// <summary>
    /// async void, so exceptions from the download are caught here rather than by a caller;
    /// ShowProgress(0) disables both buttons first, so a second click cannot start another
    /// download.
    /// </summary>
    private async void StartDownload()
    {
        ShowProgress(0);
        string path;
        try
        {
            path = await ClientUpdate.Download(release, Report, cancellation.Token);
        }
        catch (Exception e)
        {
            // After Dispose the cancellation ends the download and nothing is left to show.
            if (IsDisposed || cancellation.IsCancellationRequested) return;
            // Only format, cryptographic and I/O errors show their own message; any other
            // exception gets a generic hint about the connection.
            string reason = e is FormatException or CryptographicException or IOException
                ? e.Message : "проверьте подключение к интернету и попробуйте ещё раз";
            ShowError("Не удалось загрузить обновление: " + reason);
            return;
        }
        // The panel may have been disposed while the await ran; then neither the state nor Ready
        // is touched.
        if (IsDisposed) return;
        ShowReady();
        Ready?.Invoke(path);
    }

    private void Report(int percent)
    {
        // Progress may arrive on a worker thread: such calls are re-posted to the UI thread with
        // BeginInvoke, and the InvalidOperationException it throws when the window handle is
        // missing or gone is ignored.
        if (IsDisposed || cancellation.IsCancellationRequested) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(() => Report(percent)); }
            catch (InvalidOperationException) { }
            return;
        }
        ShowProgress(percent);
    }

    private void ShowIdle()
    {
        showProgress = false;
        status.Text = "";
        SetButtons(true);
    }

    private void ShowProgress(int percent)
    {
        percent = Math.Clamp(percent, 0, 100);
        // Stepping back from one above skips the themed bar's slow fill animation.
        progress.Value = Math.Min(100, percent + 1);
        progress.Value = percent;
        status.ForeColor = RalraniaView.Muted;
        status.Text = $"Загрузка… {percent}%";
        // Once the bar shows and the buttons are disabled, later percentages only update value and
        // text, skipping SetButtons and its relayout; e.g. the first ShowProgress(0) lays out, a
        // following ShowProgress(37) returns here.
        if (showProgress && !update.Enabled) return;
        showProgress = true;
        SetButtons(false);
    }

    private void ShowError(string message)
    {
        showProgress = false;
        status.ForeColor = Warn;
        status.Text = message;
        SetButtons(true);
    }

    private void ShowReady()
    {
        showProgress = true;
        progress.Value = 100;
        status.ForeColor = Color.White;
        status.Text = "Обновление загружено, запускается установщик…";
        SetButtons(false);
    }

    private void SetButtons(bool enabled)
    {
        update.Enabled = later.Enabled = enabled;
        progress.Visible = showProgress;
        // An empty status hides its label, and Arrange leaves it out of the column.
        status.Visible = status.Text.Length > 0;
        Arrange();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Arrange();
    }

    private void Arrange()
    {
        // L scales a logical 96-DPI value to the control's current DPI.
        int L(int value) => LogicalToDeviceUnits(value);
        // Column width is the client width minus 64, clamped to 240..560; e.g. at 100% scale a
        // 500-wide panel gives width 436 and left 32, while a 200-wide one keeps 240 and gets left
        // -20.
        int width = Math.Max(L(240), Math.Min(L(560), ClientSize.Width - L(64))), left = (ClientSize.Width - width) / 2;
        // Height of the text wrapped at the column width plus 6, or 0 for empty text.
        int Measure(Label label) => label.Text.Length == 0 ? 0 : TextRenderer.MeasureText(label.Text, label.Font,
            new Size(width, 0), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + L(6);
        var rows = new List<(Control Control, int Height, int Gap)> { (title, L(52), L(4)), (version, L(30), L(16)), (notes, Measure(notes), L(16)) };
        if (release.Mandatory) rows.Add((mandatory, L(28), L(16)));
        if (showProgress) rows.Add((progress, L(14), L(10)));
        if (status.Text.Length > 0) rows.Add((status, Measure(status), L(16)));
        // The extra 44 is the button row; the block is centred vertically but never starts above
        // 24.
        int total = rows.Sum(r => r.Height + r.Gap) + L(44);
        int top = Math.Max(L(24), (ClientSize.Height - total) / 2);
        foreach (var (control, height, gap) in rows)
        {
            control.SetBounds(left, top, width, height);
            top += height + gap;
        }
        // The button row is 180 wide for update alone, or 180 + 12 gap + 140 = 332 with later
        // placed at x + 192.
        int buttons = release.Mandatory ? L(180) : L(332), x = (ClientSize.Width - buttons) / 2;
        update.SetBounds(x, top, L(180), L(44));
        later.SetBounds(x + L(192), top, L(140), L(44));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            cancellation.Cancel();
            cancellation.Dispose();
            titleFont.Dispose();
            // Whichever of later and mandatory never joined Controls is freed here, since base
            // disposal only reaches child controls.
            if (release.Mandatory) later.Dispose();
            else mandatory.Dispose();
            Font.Dispose();
        }
        base.Dispose(disposing);
    }
}
