/*
 * Hosts an editable copy of client settings as a set of pages that are rebuilt from scratch on
 * every navigation and saved automatically after each change. Navigate flushes the current page's
 * editor text through the capture delegate, disposes the old controls, builds the new page and
 * then quietly persists. Persist validates the copy, compares its JSON form with the last stored
 * snapshot, and calls the store delegate and the Changed event only when something differs. Back
 * from the home page persists with errors shown and raises Finished on success; from the other
 * pages it moves one level up.
 */
using System.Text.Json;

namespace FreeVpn;

/// Контент настроек.
internal sealed class SettingsPanel : UserControl
{
    /// <summary>
    /// Receives a copy of the settings on each actual save; when the constructor gets no delegate,
    /// it falls back to calling Save on the settings.
    /// </summary>
    private readonly Action<ClientSettings> store;
    private readonly SettingsScroller scroll = new() { Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel column = new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly
    };
    /// <summary>
    /// Its back action is wired to Back, so it behaves the same as pressing Escape.
    /// </summary>
    private readonly SettingsHeader header;
    /// <summary>
    /// A bottom-docked error strip, hidden by keeping its height at zero; ShowError raises it to 48
    /// and the toast timer collapses it again.
    /// </summary>
    private readonly Label error = new()
    {
        Dock = DockStyle.Bottom, Height = 0, ForeColor = Color.FromArgb(255, 183, 185),
        TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(52, 30, 40)
    };
    /// <summary>
    /// savedKey holds the JSON of the last stored settings and is what Persist compares against;
    /// page is the key of the page currently shown.
    /// </summary>
    private string savedKey = "", page = "home";
    /// <summary>
    /// Starts when an error is shown and hides it after 4.5 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer toast = new() { Interval = 4500 };
    /// <summary>
    /// Copies the current page's text editors into Value. Navigate and Persist run it first so
    /// typed text is never lost; it is set per page and cleared on navigation.
    /// </summary>
    private Action? capture;
    /// <summary>
    /// Keeps the manual DNS tile and its editor active even when the typed servers happen to match
    /// a preset.
    /// </summary>
    private bool manualDnsEditor;
    // Shared by every rebuild of a page, so disposing old children leaks no fonts.
    private readonly Font hintFont = new("Segoe UI", 10), titleFont = new("Segoe UI", 12, FontStyle.Bold), editorFont = new("Segoe UI", 11);

    /// <summary>
    /// Always the panel's own working copy; events and the store delegate receive further copies so
    /// outside code cannot change it.
    /// </summary>
    internal ClientSettings Value { get; private set; }
    internal event Action<ClientSettings>? Finished, Changed;
    internal string CurrentPage => page;

    public SettingsPanel(ClientSettings settings, Action<ClientSettings>? store = null)
    {
        this.store = store ?? (value => value.Save());
        // Copying lets edits proceed without touching the caller's object until a save succeeds.
        Value = settings.Copy();
        // Seeding the snapshot with the initial settings means the first quiet save after
        // construction stores nothing unless the values differ.
        savedKey = Key(Value);
        Dock = DockStyle.Fill;
        BackColor = RalraniaView.Background;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 11);
        DoubleBuffered = true;
        header = new SettingsHeader(() => Back());
        scroll.Content = column;
        scroll.Controls.Add(column);
        // Keeps the scroll range in step with the column's height, plus 24 pixels of padding.
        column.SizeChanged += (_, _) => scroll.UpdateRange(column.Height + 24);
        Controls.Add(scroll);
        Controls.Add(error);
        Controls.Add(header);
        scroll.SizeChanged += (_, _) => LayoutColumn();
        toast.Tick += (_, _) => { toast.Stop(); error.Height = 0; };
        Navigate("home");
    }

    private void LayoutColumn()
    {
        // The column width is held between 260 and 760 pixels and centred. For example, a
        // 1000-pixel client area gives a width of 760 with a left edge of 120, while a 300-pixel
        // one gives 260 with a left edge of max(16, 20) = 20.
        int width = Math.Max(260, Math.Min(760, scroll.ClientSize.Width - 64));
        column.Width = width;
        column.Left = Math.Max(16, (scroll.ClientSize.Width - width) / 2);
        // Shifting the column up by the scroll offset is how scrolling moves the content.
        column.Top = 12 - scroll.Offset;
        foreach (var child in column.Controls.Cast<Control>())
            child.Width = width - 8;
        scroll.UpdateRange(column.Height + 24);
    }

    internal void Navigate(string target)
    {
        // This must run before the old controls are disposed, because the delegate reads from the
        // current page's text boxes.
        capture?.Invoke();
        capture = null;
        page = target;
        scroll.ResetScroll();
        var old = column.Controls.Cast<Control>().ToArray();
        column.Controls.Clear();
        // Removed children are disposed explicitly, since clearing the collection alone would
        // leave their handles alive.
        foreach (var child in old) child.Dispose();
        header.Title = target switch { "dns" => "DNS", "routing" => "Туннелирование", "apps" => "Программы", "domains" => "Домены", _ => "Настройки" };
        header.Invalidate();
        switch (target)
        {
            case "dns": DnsPage(); break;
            case "routing": RoutingPage(); break;
            case "apps": AppsPage(); break;
            case "domains": DomainsPage(); break;
            default: HomePage(); break;
        }
        // Laying out after the page is built sizes the new children to the current column width.
        LayoutColumn();
        scroll.PerformLayout();
        // Every navigation ends in a quiet save, so toggles that rebuild their page are stored
        // immediately.
        QueueSave();
    }

    private void Back()
    {
        if (page == "home")
        {
            // Only this path shows validation errors, and the panel reports Finished only when the
            // settings are valid and stored.
            if (Persist(false)) Finished?.Invoke(Value.Copy());
        }
        else Navigate(page is "apps" or "domains" ? "routing" : "home");
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys key)
    {
        // Escape is treated as Back and consumed, so it goes no further.
        if (key == Keys.Escape) { Back(); return true; }
        return base.ProcessCmdKey(ref msg, key);
    }

    /// <summary>
    /// The whole serialized settings object serves as the change-detection key, so any serialized
    /// property counts as a change.
    /// </summary>
    private static string Key(ClientSettings s) => JsonSerializer.Serialize(s);
    private void QueueSave() => Persist();
    internal bool Flush() => Persist();

    /// <summary>
    /// When quiet, any failure, whether from validation or from the store delegate, is swallowed
    /// and only false is returned. Because savedKey is updated only after a successful store, a
    /// failed save is retried on the next call.
    /// </summary>
    private bool Persist(bool quiet = true)
    {
        try
        {
            // Pulls pending editor text in before validating, so typed lines are part of what gets
            // checked and compared.
            capture?.Invoke();
            Value.Validate();
            var current = Key(Value);
            if (current != savedKey)
            {
                store(Value.Copy());
                savedKey = current;
                Changed?.Invoke(Value.Copy());
            }
            header.Invalidate();
            error.Height = 0;
            return true;
        }
        catch (Exception ex)
        {
            header.Invalidate();
            if (!quiet) ShowError(ex);
            return false;
        }
    }

    private void ShowError(Exception e)
    {
        // Only a FormatException message reaches the user verbatim; any other exception gets a
        // generic message.
        error.Text = e is System.FormatException ? e.Message : "Не удалось выполнить действие";
        error.Height = 48;
        // Restarting the timer gives every new error the full 4.5 seconds.
        toast.Stop();
        toast.Start();
    }

    private void Add(Control c)
    {
        // No top margin and 12 pixels below each item give the uniform vertical spacing.
        c.Margin = new Padding(4, 0, 4, 12);
        column.Controls.Add(c);
    }

    private void Hint(string text) =>
        Add(new Label
        {
            Text = text, Height = 48, ForeColor = RalraniaView.Muted,
            Padding = new Padding(4, 6, 4, 0), Font = hintFont
        });

    private void Tile(string icon, string title, string subtitle, Action action,
        bool? toggle = null, bool? selected = null) =>
        Add(new SettingsTile(icon, title, subtitle, action, toggle, selected));

    /// <summary>
    /// Any mode other than include or exclude is summarised as all programs going through the VPN.
    /// </summary>
    private string AppsSummary => Value.AppMode switch
    {
        "include" => $"Только выбранные · {Value.Apps.Count}",
        "exclude" => $"В обход VPN · {Value.Apps.Count}",
        _ => "Все программы через VPN"
    };

    private string RouteSummary =>
        $"Программы и домены · {Value.VpnDomains.Count + Value.BypassDomains.Count} правил доменов";

    private void HomePage()
    {
        Tile("route", "Переподключение", "Восстанавливать туннель при смене сети",
            () => { Value.ReconnectOnNetworkChange = !Value.ReconnectOnNetworkChange; Navigate("home"); },
            Value.ReconnectOnNetworkChange);
        Tile("ping", "Пинг при разворачивании", "Проверять серверы при возвращении в приложение",
            () => { Value.PingOnResume = !Value.PingOnResume; Navigate("home"); }, Value.PingOnResume);
        Tile("ping", "Авто пинг", "Проверять серверы каждые 20 секунд",
            () => { Value.AutoPing = !Value.AutoPing; Navigate("home"); }, Value.AutoPing);
        // GET and HEAD are described as checks through the VPN; any other method is described as a
        // check of the host only.
        var httpPing = Value.PingMethod is "GET" or "HEAD";
        // This tile's action is empty; the method is chosen with the segment control added right
        // below it.
        Tile("ping", "Способ пинга", httpPing ? "Через VPN · " + Value.PingMethod : "Проверка узла · " + Value.PingMethod, () => { });
        Add(new SettingsSegments(new[] { "GET", "HEAD", "TCP", "ICMP" }, Value.PingMethod,
            value => { Value.PingMethod = value; Navigate("home"); }));
        Hint(Value.PingMethod == "GET" ? "GET — рекомендуемый способ проверки соединения."
            : Value.PingMethod == "HEAD" ? "HTTP-запрос через выбранный сервер без загрузки страницы."
            : "Проверяет доступность узла, а не работу VPN. ICMP может быть заблокирован.");
        Tile("route", "Туннелирование", RouteSummary, () => Navigate("routing"));
        Tile("dns", "DNS", Value.DnsMode == "subscription"
            ? "Как в подписке" : $"Свой DNS · {Value.DnsServers.Count}", () => Navigate("dns"));
        Tile("ping", "Статистика использования",
            "Передавать случайный ID установки, версию и состояние VPN для общих счётчиков сервиса",
            () => { Value.UsageStatistics = !Value.UsageStatistics; Navigate("home"); },
            Value.UsageStatistics);
        Tile("spark", "Живой фон", "Плавная анимация волн и алмазов",
            () => { Value.AnimateBackground = !Value.AnimateBackground; Navigate("home"); },
            Value.AnimateBackground);
    }

    private void RoutingPage()
    {
        Hint("Выбери программы и сайты, которые будут использовать VPN.");
        Tile("apps", "Программы", AppsSummary, () => Navigate("apps"));
        Tile("route", "Домены", $"Через VPN: {Value.VpnDomains.Count} · В обход: {Value.BypassDomains.Count}", () => Navigate("domains"));
        Hint("Явные правила доменов приоритетнее правил программ. Служебные запросы ElraVex идут в обход туннеля.");
    }

    private void DnsPage()
    {
        Hint("DNS помогает открывать сайты по имени. Если не знаешь, что выбрать, оставь «Как в подписке».");
        // Presets are recognised only when the server list is exactly that single address.
        var cloudflare = Enumerable.SequenceEqual(Value.DnsServers, new[] { "https://1.1.1.1/dns-query" });
        var google = Enumerable.SequenceEqual(Value.DnsServers, new[] { "https://8.8.8.8/dns-query" });
        Tile("dns", "Как в подписке", "Рекомендуется · настройки выбранного VPN-сервера",
            () => { Value.DnsMode = "subscription"; manualDnsEditor = false; Navigate("dns"); },
            selected: Value.DnsMode == "subscription");
        Tile("dns", "Cloudflare", "Готовая настройка · зашифрованный DNS",
            () => Use("https://1.1.1.1/dns-query"), selected: !manualDnsEditor && Value.DnsMode == "custom" && cloudflare);
        Tile("dns", "Google", "Готовая настройка · зашифрованный DNS",
            () => Use("https://8.8.8.8/dns-query"), selected: !manualDnsEditor && Value.DnsMode == "custom" && google);
        // Because && binds tighter than ||, this reads as (custom mode and no preset matched) or
        // the manual flag is set.
        var custom = Value.DnsMode == "custom" && !cloudflare && !google || manualDnsEditor;
        Tile("dns", "Указать вручную", "Для своего DNS-сервера",
            () => { Value.DnsMode = "custom"; manualDnsEditor = true; Navigate("dns"); }, selected: custom);
        if (Value.DnsMode == "custom" && custom)
        {
            var input = Editor("Адрес DNS", Value.DnsServers, "1.1.1.1\r\nhttps://1.1.1.1/dns-query", 100);
            // Lines are assigned back into the settings only when capture runs, that is on a save
            // or on navigation.
            capture = () => Value.DnsServers = Lines(input);
            Hint("IP-адрес или HTTPS-адрес DNS с IP. Несколько адресов — по одному в строке.");
        }
    }

    private void AppsPage()
    {
        // Each tile's lambda captures its own mode, because foreach creates a new variable on
        // every iteration.
        foreach (var mode in new[] { "all", "include", "exclude" })
            Tile("apps", mode == "all" ? "Все программы" : mode == "include" ? "Только выбранные" : "Кроме выбранных",
                mode == "all" ? "Весь трафик программ попадает в VPN" : mode == "include" ? "Остальные программы идут напрямую" : "Выбранные программы идут напрямую",
                () => { Value.AppMode = mode; Navigate("apps"); }, selected: Value.AppMode == mode);
        if (Value.AppMode != "all")
        {
            var input = Editor("Выбранные программы", Value.Apps,
                "chrome.exe\r\nC:\\Program Files\\App\\app.exe", 150);
            capture = () => Value.Apps = Lines(input);
            Tile("apps", "Добавить программу", "Выбрать один или несколько файлов .exe", () =>
            {
                using var dialog = new OpenFileDialog { Filter = "Программы (*.exe)|*.exe", Multiselect = true };
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                    input.Lines = input.Lines.Concat(dialog.FileNames).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            });
            Hint("Имя .exe или полный путь, по одной программе в строке.");
        }
    }

    private void DomainsPage()
    {
        Hint("Домен действует и для поддоменов. Более точное правило приоритетнее.");
        var labels = new[] { "Как в подписке", "Через VPN", "Напрямую" };
        var selected = Value.DefaultRoute switch { "vpn" => "Через VPN", "direct" => "Напрямую", _ => "Как в подписке" };
        Add(new SettingsSegments(labels, selected, label =>
        {
            Value.DefaultRoute = label == "Через VPN" ? "vpn" : label == "Напрямую" ? "direct" : "subscription";
            // The default route is saved without rebuilding the page, so the editors keep their
            // text and focus.
            QueueSave();
        }));
        Hint("Так будет направляться остальной трафик, для которого нет отдельного правила.");
        var vpn = Editor("Всегда через VPN", Value.VpnDomains, "example.com", 120);
        var bypass = Editor("Всегда в обход VPN", Value.BypassDomains, "example.org", 120);
        capture = () => { Value.VpnDomains = Lines(vpn); Value.BypassDomains = Lines(bypass); };
        Tile("import", "Импорт доменов", "JSON — оба списка · TXT — список VPN", () =>
        {
            try
            {
                using var dialog = new OpenFileDialog { Filter = "Домены|*.json;*.txt|Все файлы|*.*" };
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                // The 1 MiB limit is raised as a FormatException so that ShowError shows its text
                // rather than the generic message.
                if (new FileInfo(dialog.FileName).Length > 1024 * 1024) throw new FormatException("Файл не более 1 МБ");
                var (v, b) = DomainLists.Parse(File.ReadAllText(dialog.FileName));
                // Replacing the editors' lines triggers TextChanged and therefore a save, which
                // goes through capture into the two domain lists.
                vpn.Lines = v.ToArray();
                bypass.Lines = b.ToArray();
            }
            catch (Exception e) { ShowError(e); }
        });
        Tile("export", "Экспорт доменов", "Сохранить оба списка в JSON", () =>
        {
            try
            {
                // Exports the editors' current text, not Value, so unsaved edits are included.
                var text = DomainLists.Export(Lines(vpn), Lines(bypass));
                using var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "elravex-domains.json" };
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                    File.WriteAllText(dialog.FileName, text, new System.Text.UTF8Encoding(false));
            }
            catch (Exception e) { ShowError(e); }
        });
    }

    /// <summary>
    /// Adds a title label and a framed multiline box to the column and returns the box. The caller
    /// must set capture for the typed lines to reach the settings.
    /// </summary>
    private TextBox Editor(string title, List<string> values, string hint, int height)
    {
        Add(new Label
        {
            Text = title, Height = 30, Font = titleFont,
            Padding = new Padding(4, 3, 0, 0)
        });
        var shell = new SettingsInput { Height = height };
        var input = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(20, 30, 41), ForeColor = Color.White,
            Font = editorFont, Lines = values.ToArray(),
            PlaceholderText = hint
        };
        // Every keystroke queues a save. The handler is attached after Lines is set in the
        // initializer, so building the editor does not trigger one.
        input.TextChanged += (_, _) => QueueSave();
        shell.Controls.Add(input);
        Add(shell);
        return input;
    }

    /// <summary>
    /// Trims every line and drops empty ones; for example, "  a.com ", "" and "b.com" become
    /// "a.com" and "b.com".
    /// </summary>
    private static List<string> Lines(TextBox input) =>
        input.Lines.Select(v => v.Trim()).Where(v => v.Length > 0).ToList();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            toast.Dispose();
            // Disposes the font created in the constructor along with the shared page fonts.
            Font.Dispose();
            hintFont.Dispose();
            titleFont.Dispose();
            editorFont.Dispose();
        }
        base.Dispose(disposing);
    }
	
	void Use(string server)
    {
        // Clearing capture first stops Navigate from writing the manual editor's old text over the
        // preset that was just chosen.
        capture = null;
        Value.DnsMode = "custom";
        Value.DnsServers = [server];
        manualDnsEditor = false;
        Navigate("dns");
    }
}
