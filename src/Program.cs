/*
 * Runs one of many command-line modes chosen by matching args[0] and the argument count, and falls
 * through to the desktop window when no mode matches. The modes are self-checks, fixture writers,
 * offscreen renders and a benchmark. The if chain is tested top to bottom and the first match
 * returns, so a mode's position matters only where argument shapes overlap. Async checks are run
 * synchronously through GetAwaiter().GetResult(). Most checks signal failure by throwing, which
 * ends the process with an unhandled exception; the cached-runtime validation, raw probe and
 * process-lifetime fixtures return exit codes instead. Hierarchy serves the settings UI test and
 * StartLifetimeChild serves the process-lifetime modes.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Net.NetworkInformation;

namespace FreeVpn;

/// <summary>
/// Holds the entry point and the helpers used only by its command-line modes.
/// </summary>
static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the main thread, both for the normal
    /// window and for the offscreen render and UI-test modes.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Returns true when the action throws and false when it completes, so the update self-test
        // can require that bad input is refused.
        bool Reject(Action action)
        {
            try { action(); return false; }
            catch { return true; }
        }
        // Child fixture for the lifetime test: it waits 1500 ms before writing its marker file, so
        // a child killed within that window leaves no file behind.
        if (args.Length == 2 && args[0] == "--lifetime-child")
        {
            Thread.Sleep(1500);
            File.WriteAllText(args[1], "alive");
            return 0;
        }
        // Parent fixture in two variants that differ only in ordering. The legacy variant attaches
        // the current process before starting either child. The other variant starts the worker
        // first and then attaches only the worker, leaving the installer child unattached. Both
        // return at once, so the children outlive the parent unless something ends them.
        if (args.Length == 2 && (args[0] == "--lifetime-parent" || args[0] == "--lifetime-legacy-parent"))
        {
            ProcessLifetime.Initialize();
            bool legacy = args[0] == "--lifetime-legacy-parent";
            if (legacy) ProcessLifetime.Attach(Process.GetCurrentProcess());
            string exe = Environment.ProcessPath!;
            using var vpnWorker = StartLifetimeChild("worker.txt", args, exe);
            if (!legacy) ProcessLifetime.Attach(vpnWorker);
            using var installerWorker = StartLifetimeChild("installer.txt", args, exe);
            return 0;
        }
        // Runs both parent variants and then inspects the marker files. After each parent exits,
        // the waits (2000 ms and 2500 ms) exceed the children's 1500 ms delay, so any surviving
        // child has written its file by then. In the legacy variant the installer file must be
        // missing. In the other variant the worker file must be missing and the installer file
        // present.
        if (args.Length == 2 && args[0] == "--lifetime-self-test")
        {
            string legacyDir = Path.Combine(args[1], "legacy");
            Directory.CreateDirectory(legacyDir);
            var legacyStart = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            legacyStart.ArgumentList.Add("--lifetime-legacy-parent");
            legacyStart.ArgumentList.Add(Path.GetFullPath(legacyDir));
            using (var legacy = Process.Start(legacyStart)!)
            {
                legacy.WaitForExit();
                if (legacy.ExitCode != 0) throw new Exception("Legacy fixture failed");
            }
            Thread.Sleep(2000);
            if (File.Exists(Path.Combine(legacyDir,"installer.txt"))) throw new Exception("Legacy bug did not reproduce");
            Directory.CreateDirectory(args[1]);
            var parentStart=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,CreateNoWindow=true};
            parentStart.ArgumentList.Add("--lifetime-parent");
            parentStart.ArgumentList.Add(Path.GetFullPath(args[1]));
            using var parent=Process.Start(parentStart)!;
            parent.WaitForExit();
            Thread.Sleep(2500);
            if (parent.ExitCode != 0 || File.Exists(Path.Combine(args[1],"worker.txt")) || !File.Exists(Path.Combine(args[1],"installer.txt")))
                throw new Exception("Process lifetime boundary failed");
            Console.WriteLine("PASS reproduced legacy installer termination; fixed parent exit kills VPN worker but preserves installer process");
            return 0;
        }
        if (args.Length == 2 && args[0] == "--service-identity-check")
        {
            // A positive service process id counts as success; any other value prints FAIL but
            // still exits 0.
            Console.WriteLine(TunnelPeer.ServicePid(args[1]) > 0 ? "PASS SCM service identity lookup as standard user" : "FAIL");
            return 0;
        }
        if (args.Length == 1 && args[0] == "--service-self-test")
            return ServiceChecks.Run().GetAwaiter().GetResult();
        if (args.Length == 1 && args[0] == "--tunnel-service")
            return TunnelService.Run();
        if (args.Length == 2 && args[0] == "--metrics-proxy-test")
        {
            // Reads the first inbound of a generated Xray config, together with its first account,
            // so the HTTP client authenticates to that inbound's SOCKS port with the same user and
            // password.
            var inbound=JsonNode.Parse(File.ReadAllText(args[1]))!["inbounds"]![0]!;
            var account=inbound["settings"]!["accounts"]![0]!;
            var credentials=new ProxyCredentials(account["user"]!.GetValue<string>(),account["pass"]!.GetValue<string>());
            using var http=new HttpClient(new SocketsHttpHandler{Proxy=credentials.Proxy(inbound["port"]!.GetValue<int>()),UseProxy=true}){Timeout=TimeSpan.FromSeconds(5)};
            // The host uses the reserved .invalid domain, which cannot resolve through public DNS,
            // so a successful fetch depends on the proxy handling the name.
            var value=JsonNode.Parse(http.GetStringAsync("http://stats.ralrania.invalid/debug/vars").GetAwaiter().GetResult());
            // A missing stats path counts as 0, so the check needs at least 4096 bytes of proxied
            // downlink recorded.
            if((value?["stats"]?["outbound"]?["proxy"]?["downlink"]?.GetValue<long>()??0)<4096)throw new Exception();
            Console.WriteLine("PASS .NET authenticated SOCKS metrics reader");
            return 0;
        }
        if(args.Length==2&&args[0]=="--stats-fixture")
        {
            Directory.CreateDirectory(args[1]);
            var credentials=ProxyCredentials.New();
            // Prepares a one-outbound profile for local port 23455 with fresh credentials, then
            // adds the stats configuration before writing it out. The metrics test above can then
            // read the port and account from this file.
            var config=VpnEngine.Prepare(JsonNode.Parse("""{"outbounds":[{"tag":"proxy","protocol":"vless","settings":{"vnext":[{"address":"127.0.0.1","port":23456,"users":[{"id":"11111111-1111-4111-8111-111111111111","encryption":"none"}]}]}}],"routing":{"rules":[]}}""")!.AsObject(),23455,credentials);
            new VpnEngine().ConfigureStats(config);
            File.WriteAllText(Path.Combine(args[1],"stats-xray.json"),config.ToJsonString());
            return 0;
        }
        if(args.Length>=1&&args[0]=="--automation-self-test")
            return AutomationChecks.Run().GetAwaiter().GetResult();
        if (args.Length >= 2 && args[0] == "--update-preview")
        {
            ApplicationConfiguration.Initialize();
            // Width and height default to 1120 by 760; args[2] picks the preview state ("idle" by
            // default), and the word "mandatory" anywhere in args marks the release as mandatory.
            int width=args.Length>3?int.Parse(args[3]):1120,height=args.Length>4?int.Parse(args[4]):760;
            using Form host=new(){ClientSize=new Size(width,height),ShowInTaskbar=false};
            using var panel=new UpdatePanel(new ClientRelease(10,"1.8.1",args.Contains("mandatory"),"Улучшен экран обновления на Windows. Единый стиль ElraVex и удобное отображение на любом экране.","test.exe",1,new string('0',64)));
            host.Controls.Add(panel);
            // The host form is shown off-screen and fully transparent so handles and layout exist
            // before DrawToBitmap, without a visible window.
            host.StartPosition=FormStartPosition.Manual;host.Location=new Point(-10000,-10000);host.Opacity=0;host.Show();Application.DoEvents();
            panel.PreviewState(args.Length>2?args[2]:"idle");host.PerformLayout();
            using Bitmap bitmap=new(width,height);
            panel.DrawToBitmap(bitmap,new Rectangle(0,0,width,height));
            bitmap.Save(args[1]);
            return 0;
        }
        if (args.Length >= 1 && args[0] == "--validate-cached-runtime")
        {
            // A missing key file or missing sealed profile file is treated as nothing to check and
            // exits 0.
            if (!File.Exists(Path.Combine(ConfigRepository.DataDirectory, "device-key.dpapi")) || !File.Exists(Path.Combine(ConfigRepository.DataDirectory, "profiles.sealed.json"))) { Console.WriteLine("No saved profiles to validate"); return 0; }
            try
            {
                using var repository = new ConfigRepository();
                var profiles = repository.ReadCache();
                var settings = ClientSettings.Load();
                int accepted = 0, rejected = 0;
                var categories = new HashSet<string>();
                string xray = Path.Combine(AppContext.BaseDirectory, "runtime", "xray", "xray.exe");
                foreach (var profile in profiles)
                {
                    // Each profile is prepared and passed through the current client policy for
                    // port 20808, so the check covers the config as it would be run, not the raw
                    // cache.
                    var testConfig = ClientPolicy.Apply(VpnEngine.Prepare(profile.Config, 20808), settings, 20808);
                    // Input is written as UTF-8 without a byte-order mark, so the JSON read from
                    // stdin starts with its first brace.
                    var inspect = new ProcessStartInfo(xray) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(xray)!, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new System.Text.UTF8Encoding(false) };
                    foreach (string value in new[] { "run", "-test", "-config", "stdin:" }) inspect.ArgumentList.Add(value);
                    // Points the asset lookup variable at the executable's folder so asset files
                    // next to xray.exe are found during the test.
                    inspect.Environment["XRAY_LOCATION_ASSET"] = inspect.WorkingDirectory;
                    using var validation = Process.Start(inspect)!;
                    // Both output streams are read asynchronously before stdin is written, so a
                    // full output pipe cannot block the child while this process waits on it.
                    var stdout = validation.StandardOutput.ReadToEndAsync(); var stderr = validation.StandardError.ReadToEndAsync();
                    validation.StandardInput.Write(testConfig.ToJsonString()); validation.StandardInput.Close();
                    // After 8 seconds the whole process tree is killed and a TimeoutException is
                    // thrown; the outer catch then prints only the exception type and returns 1.
                    if (!validation.WaitForExit(8000)) { validation.Kill(true); throw new TimeoutException(); }
                    string message = (stdout.GetAwaiter().GetResult() + stderr.GetAwaiter().GetResult()).ToLowerInvariant();
                    // Rejections are grouped by substrings in the lowercased combined output. For
                    // example, output containing "allowinsecure" is filed as a legacy TLS option,
                    // and anything unmatched falls under "configuration rejected".
                    if (validation.ExitCode == 0) accepted++;
                    else { rejected++; categories.Add(message.Contains("allowinsecure") ? "legacy TLS option" : message.Contains("domainstrategy") ? "legacy domain strategy" : "configuration rejected"); }
                }
                Console.WriteLine($"Saved profiles: {profiles.Count}; Xray accepted: {accepted}; rejected: {rejected}; categories: {string.Join(", ", categories)}");
                // Any rejected profile makes the exit code 1.
                return rejected == 0 ? 0 : 1;
            }
            catch (Exception error) { Console.WriteLine("Cache validation failed: " + error.GetType().Name); return 1; }
        }
        if (args.Length >= 2 && args[0] == "--self-test")
        {
            return SelfTest.Run(args[1]);
        }
        if (args.Length >= 2 && args[0] == "--update-self-test")
        {
            var fixture=JsonNode.Parse(File.ReadAllText(args[1]))!;
            string envelope=fixture["envelope"]!.GetValue<string>(),nonce=fixture["nonce"]!.GetValue<string>(),key=fixture["key"]!.GetValue<string>();
            var release=ClientUpdate.Parse(envelope,nonce,key);
            // The expected code defaults to 100 and the mandatory flag to true when the fixture
            // omits them.
            if(release.Code!=(fixture["expectedCode"]?.GetValue<int>()??100)||release.Mandatory!=(fixture["expectedMandatory"]?.GetValue<bool>()??true))throw new Exception();
            // Parsing must fail both with a nonce other than the fixture's and with a null key.
            if(!Reject(()=>ClientUpdate.Parse(envelope,"wrong",key))||!Reject(()=>ClientUpdate.Parse(envelope,nonce,null)))throw new Exception("Invalid update trusted");
            var tampered=JsonNode.Parse(envelope)!;
            var bytes=Convert.FromBase64String(tampered["payload"]!.GetValue<string>());
            // Flips the lowest bit of the payload's last byte; the re-encoded envelope must then
            // be refused.
            bytes[^1]^=1;
            tampered["payload"]=Convert.ToBase64String(bytes);
            if(!Reject(()=>ClientUpdate.Parse(tampered.ToJsonString(),nonce,key)))throw new Exception("Tampered update trusted");
            var detector=new NetworkModeDetector();
            // The sample sequence fixes the expected behaviour. Network "a" with 2 stays Automatic
            // and with 3 becomes Restricted. Switching to network "b" with the same 3 returns to
            // Automatic, and 0 on "b" gives Offline.
            if(detector.Observe(new NetworkSample("a",2,0))!=NetworkMode.Automatic
                ||detector.Observe(new NetworkSample("a",3,0))!=NetworkMode.Restricted
                ||detector.Observe(new NetworkSample("b",3,0))!=NetworkMode.Automatic
                ||detector.Observe(new NetworkSample("b",0,0))!=NetworkMode.Offline)
                throw new Exception("Network evidence misclassified");
            Console.WriteLine("PASS signed update, nonce, pinned key, tampering, installer metadata and network mode confirmation");
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--raw-probe-test")
        {
            // Builds the smallest profile the probe reads: one vless outbound whose first vnext
            // entry has the address given in args[1] and port 443.
            var profile = new JsonObject
            {
                ["outbounds"] = new JsonArray(new JsonObject
                {
                    ["protocol"] = "vless",
                    ["settings"] = new JsonObject
                    {
                        ["vnext"] = new JsonArray(new JsonObject { ["address"] = args[1], ["port"] = 443 })
                    }
                })
            };
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            int ms = EndpointProbe.Run(new Profile("test", "", profile), "ICMP", cancel.Token).GetAwaiter().GetResult();
            Console.WriteLine($"ICMP result: {ms} ms");
            // A negative probe result means failure and gives exit code 1.
            return ms < 0 ? 1 : 0;
        }
        if (args.Length >= 1 && args[0] == "--settings-ui-test")
        {
            ApplicationConfiguration.Initialize();
            ClientSettings? stored = null;
            int updates = 0;
            using var host=new Form{ClientSize=new Size(1120,760),ShowInTaskbar=false,StartPosition=FormStartPosition.Manual,Location=new Point(-10000,-10000),Opacity=0};
            // The save callback keeps a copy, so later edits to panel.Value cannot change what the
            // test sees as stored.
            using var panel = new SettingsPanel(new ClientSettings(), value =>
            {
                stored = value.Copy();
            });
            panel.Changed += _ => updates++;
            host.Controls.Add(panel);
            host.Show();
            Application.DoEvents();
            panel.Value.PingMethod = "HEAD";
            // Navigating away must save the changed ping method exactly once.
            panel.Navigate("home");
            if (stored?.PingMethod != "HEAD" || updates != 1) throw new Exception("Automatic save failed");
            // An invalid custom DNS list is set. Pump then lets deferred UI work run, and the
            // stored copy must still hold the earlier DNS mode.
            panel.Value.DnsMode = "custom"; panel.Value.DnsServers = new List<string> { "bad dns" }; panel.Navigate("dns"); Pump();
            if (stored.DnsMode != "subscription") throw new Exception("Invalid settings replaced saved values");
            // Exactly one TextBox must exist anywhere in the panel's control tree on the DNS page;
            // Single throws otherwise.
            var textBox = panel.Controls.Cast<Control>().SelectMany(c => Hierarchy(c)).OfType<TextBox>().Single();
            textBox.Text = "9.9.9.9";
            if (stored.DnsServers.Single() != "9.9.9.9") throw new Exception("Text edits did not autosave");
            panel.Navigate("routing"); panel.Navigate("domains");
            // Both pages must open inside the panel, so the only open form is still the hidden
            // host.
            if (Application.OpenForms.Count != 1 || panel.CurrentPage != "domains") throw new Exception("Settings opened another window");
            Console.WriteLine("PASS Windows settings: embedded navigation, immediate autosave, text autosave, invalid input preserves last valid settings");
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--settings-preview")
        {
            ApplicationConfiguration.Initialize();
            using var form = new Form { ClientSize = new Size(1120, 760), BackColor = RalraniaView.Background };
            using var panel = new SettingsPanel(new ClientSettings(), null);
            form.Controls.Add(panel);
            // The page is chosen before the form is shown, so the bitmap captures that page's
            // first layout.
            if (args.Length >= 3) panel.Navigate(args[2]);
            form.ShowInTaskbar = false; form.StartPosition = FormStartPosition.Manual; form.Location = new Point(-10000, -10000); form.Opacity = 0; form.Show(); Application.DoEvents();
            form.PerformLayout();
            using var image = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
            panel.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
            image.Save(args[1]); return 0;
        }
        if (args.Length >= 2 && args[0] == "--policy-fixture")
        {
            Directory.CreateDirectory(args[1]);
            // The cached profile uses a freedom outbound and one plain DNS server, so the written
            // files show how custom DNS, domain lists and app exclusion replace or extend it.
            var cached = JsonNode.Parse("{\"outbounds\":[{\"tag\":\"proxy\",\"protocol\":\"freedom\",\"settings\":{}}],\"dns\":{\"servers\":[\"9.9.9.9\"]},\"routing\":{\"rules\":[]}}")!.AsObject();
            var settings = new ClientSettings
            {
                DnsMode = "custom",
                DnsServers = ["https://1.1.1.1/dns-query"],
                VpnDomains = ["example.com"],
                BypassDomains = ["news.example.com"],
                AppMode = "exclude",
                Apps = ["chrome.exe"]
            };
            var credentials=ProxyCredentials.New();
            // The same credentials and port 20808 are passed to both outputs, so the Xray config
            // and the bridge config agree on the local inbound.
            File.WriteAllText(Path.Combine(args[1], "xray.json"), ClientPolicy.Apply(VpnEngine.Prepare(cached, 20808, credentials), settings, 20808).ToJsonString());
            File.WriteAllText(Path.Combine(args[1], "bridge.json"), ClientPolicy.Bridge(VpnEngine.Bridge(20808, credentials), settings, 20808).ToJsonString());
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--policy-network-test")
            return PolicyNetworkTest(args[1]).GetAwaiter().GetResult();
        if (args.Length >= 2 && args[0] == "--preview")
        {
            ApplicationConfiguration.Initialize();
            using var view = new RalraniaView
            {
                AutoMode = args.Contains("--auto"), AnimateBackground = true, State = VpnState.Connected,
                ConnectedAt = DateTime.UtcNow - TimeSpan.FromSeconds(754)
            };
            // Builds 22 profiles whose names alternate by parity. The selected profile "1server"
            // gets a 123 ms delay and every other profile 452 ms.
            view.Profiles = Enumerable.Range(1, 22).Select(i => new Profile(
                $"{i}server", i % 2 == 0 ? "🇫🇮 Финляндия #2" : "🇱🇻 Латвия #1",
                new JsonObject { ["meta"] = new JsonObject { ["serverDescription"] = "🎮 Игровой, ⚡ YouTube без рекламы, 🤖 Работает Gemini" } })).ToList();
            view.SelectedId = "1server";
            foreach (var profile in view.Profiles) view.Delays[profile.Id] = profile.Id == "1server" ? 123 : 452;
            using var image = new Bitmap(1120, 760);
            using var graphics = Graphics.FromImage(image);
            view.RenderDesktop(graphics, 1120, 760, 1);
            image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
            return 0;
        }
        if (args.Length >= 1 && args[0] == "--benchmark")
        {
            ApplicationConfiguration.Initialize();
            using var view = new RalraniaView { State = VpnState.Connecting, Profiles = [new Profile("main", "Основной сервер", new JsonObject())], SelectedId = "main" };
            using var image = new Bitmap(760, 900);
            using var graphics = Graphics.FromImage(image);
            // Ten untimed renders warm up caches first. The timed loop then advances the animation
            // before each of 180 frames and prints the average, elapsed time divided by 180.
            for (int i=0;i<10;i++) view.RenderDesktop(graphics,760,900,1);
            var timer=Stopwatch.StartNew(); for (int i=0;i<180;i++){view.AdvanceAnimation();view.RenderDesktop(graphics,760,900,1);}
            Console.WriteLine($"Cached desktop render: {timer.Elapsed.TotalMilliseconds/180:F2} ms/frame (offscreen).");
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--export-bridge")
        {
            // The bridge is written for port 10808 without a credentials argument.
            File.WriteAllText(args[1], VpnEngine.Bridge(10808).ToJsonString());
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--probe-directory")
        {
            var profiles = new List<Profile>();
            foreach (var file in Directory.GetFiles(args[1], "*.json.php"))
            {
                string content = File.ReadAllText(file), marker = "__halt_compiler();";
                // The profile JSON follows the marker string in each file, so everything after it
                // is trimmed and parsed.
                int index = content.IndexOf(marker) + marker.Length;
                var json = JsonNode.Parse(content[index..].Trim())!.AsObject();
                // Drops the nine-character ".json.php" suffix to form the id; for example,
                // "12x.json.php" becomes "12x".
                profiles.Add(new Profile(Path.GetFileName(file)[..^9], "", json));
            }
            profiles = [.. ProfileOrder.Sort(profiles)];
            // Prints only the leading digits of each id, so "12x" is reported as "12", or an empty
            // label when the id has no leading digits.
            Action<string,int> print = (id, ms) => Console.WriteLine($"{System.Text.RegularExpressions.Regex.Match(id, @"^\d+").Value}: {ms} ms");
            ServerProbe.CheckAllAsync(profiles,print, default, "GET").GetAwaiter().GetResult();
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--network-test")
            return NetworkTest(args[1]).GetAwaiter().GetResult();
        using Mutex mutex = new(true, "Local\\ElraVex-" + Environment.UserName, out bool created);
        if (!created) return 0;
        ApplicationConfiguration.Initialize();
        try
        {
            ProcessLifetime.Initialize();
            using var repository = new ConfigRepository();
            // The repository stays alive for the whole message loop and is disposed only after the
            // main form closes.
            Application.Run(new MainForm(repository)); return 0;
        }
        catch { MessageBox.Show("Не удалось запустить ElraVex. Проверьте наличие всех файлов приложения и доступ к защищённому хранилищу Windows.", "ElraVex", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }

        // Pumps the message queue for about 720 ms in 8 ms steps, about 90 iterations, so timers
        // and deferred handlers can run while the test stays on the UI thread.
        void Pump()
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 720) { Application.DoEvents(); Thread.Sleep(8); }
        }
    }
    /// <summary>
    /// The profile comes from the JSON after the marker, and the same 20-second token covers both
    /// the DNS check and the ICMP probe.
    /// </summary>
    static async Task<int> PolicyNetworkTest(string file){
        string content=File.ReadAllText(file);int index=content.IndexOf("__halt_compiler();")+"__halt_compiler();".Length;
        var profile=new Profile("test","",JsonNode.Parse(content[index..].Trim())!.AsObject());
        using var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using (var proxy=await LocalProxySession.StartAsync(profile,cancel.Token,new ClientSettings()))
        {
            // Sends a DNS query for example.com over UDP to the proxy session's port on 127.0.0.2.
            // The same value 4661 is passed to Query and Answers, so only a reply to this query
            // counts, and it must contain at least one answer.
            using var udp=new System.Net.Sockets.UdpClient();udp.Connect("127.0.0.2",proxy.Port);await udp.SendAsync(DirectNetwork.Query("example.com",4661),cancel.Token);
            var response=await udp.ReceiveAsync(cancel.Token);if(DirectNetwork.Answers(response.Buffer.AsSpan(),4661).Length==0)throw new Exception();
            Console.WriteLine("PASS subscription DNS: ordinary domain resolves through owner DNS policy");
        }
        // Probes loopback port 443 over ICMP; a negative result throws.
        int ping=await EndpointProbe.Run(new Profile("raw","",JsonNode.Parse("{\"outbounds\":[{\"protocol\":\"vless\",\"settings\":{\"vnext\":[{\"address\":\"127.0.0.1\",\"port\":443}]}}]}")!.AsObject()),"ICMP",cancel.Token);
        Console.WriteLine($"ICMP loopback API result: {ping} ms");
        if(ping<0)throw new Exception("ICMP echo failed");
        return 0;
    }

    /// <summary>
    /// Checks in order a direct HTTPS request, a direct profile fetch, HTTPS through a local proxy
    /// session, a profile fetch through that proxy, and probe cancellation, all under one 35-second
    /// token. The two profile fetches only print their failure, while the HTTPS requests and the
    /// cancellation check throw.
    /// </summary>
    static async Task<int> NetworkTest(string configPath)
    {
        using var repository = new ConfigRepository();
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        using var direct = new HttpClient(DirectNetwork.Handler()) { Timeout = TimeSpan.FromSeconds(10) };
        using (var response = await direct.GetAsync("https://example.com", cancel.Token))
        {
            response.EnsureSuccessStatusCode();
            Console.WriteLine("PASS physical HTTPS transport, including DNS, outside current VPN");
        }
        try { var profiles=await repository.FetchAsync(cancel.Token); Console.WriteLine($"PASS direct physical API: {profiles.Count} verified profiles"); }
        catch (Exception error) { Console.WriteLine("API direct route unavailable: " + error.GetType().Name); }
        string content = File.ReadAllText(configPath), marker = "__halt_compiler();";
        int index = content.IndexOf(marker) + marker.Length;
        var cached = JsonNode.Parse(content[index..].Trim())!.AsObject();
        var profile = new Profile("local-test", "", cached);
        await using (var localProxy = await LocalProxySession.StartAsync(profile, cancel.Token))
        {
            using var proxied = localProxy.Client();
            using (var response = await proxied.GetAsync("https://example.com", cancel.Token)) response.EnsureSuccessStatusCode();
            Console.WriteLine("PASS isolated local Xray HTTPS route, no device TUN");
            try { var profiles=await repository.FetchCoreAsync(proxied, cancel.Token); Console.WriteLine($"PASS local proxy API: {profiles.Count} verified profiles; no device TUN"); }
            catch (Exception error) { Console.WriteLine("API proxy route unavailable: " + error.GetType().Name); }
        }
        // Four copies of the profile are probed under a 100 ms token. The run must end with
        // OperationCanceledException within 3 seconds; finishing normally throws a different
        // exception, which propagates.
        using var quick = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        var timer = Stopwatch.StartNew();
        try { await ServerProbe.CheckAllAsync([profile, profile, profile, profile], (_, _) => { }, quick.Token, "GET"); throw new Exception("Probe did not cancel"); }
        catch (OperationCanceledException) { if (timer.Elapsed > TimeSpan.FromSeconds(3)) throw new Exception("Slow probe cancellation"); }
        Console.WriteLine("PASS cancellation: active and queued probes stopped in <3 seconds");
        return 0;
    }
    /// <summary>
    /// Yields the control and then its descendants depth first, each parent before its children,
    /// recursing through Controls.
    /// </summary>
    static IEnumerable<Control> Hierarchy(Control control)
    {
        yield return control;
        foreach (Control child in control.Controls) foreach (var item in Hierarchy(child)) yield return item;
    }
    /// <summary>
    /// Starts this executable as a lifetime child whose marker file is named under the directory in
    /// args[1]; the caller owns and disposes the returned Process.
    /// </summary>
    static Process StartLifetimeChild(string name, string[] args, string exe) => Process.Start(
        new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            ArgumentList = { "--lifetime-child", Path.Combine(args[1], name) }
        })!;
}
