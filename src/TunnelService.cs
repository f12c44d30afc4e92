using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json.Nodes;

namespace FreeVpn;

/// <summary>The privileged service running the sing-box bridge for this executable over a named pipe.</summary>
internal sealed class TunnelService : ServiceBase
{
    /// <summary>
    /// ServicePid looks the service up by this name and the client connects to this pipe name, so
    /// both must match the installed service.
    /// </summary>
    internal const string Name = "ElraVexTunnel";
    internal const string PipeName = "ElraVex.Tunnel";

    private readonly object gate = new();
    private CancellationTokenSource? stopping;
    private Task? serving;
    private Process? bridge;

    private TunnelService() => ServiceName = Name;

    internal static int Run()
    {
        ServiceBase.Run(new TunnelService());
        return 0;
    }

    /// <summary>
    /// SYSTEM and administrators get full control; interactive users may only read and write an
    /// existing instance.
    /// </summary>
    internal static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        void Allow(WellKnownSidType sid, PipeAccessRights rights) =>
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid, null), rights, AccessControlType.Allow));
        Allow(WellKnownSidType.LocalSystemSid, PipeAccessRights.FullControl);
        Allow(WellKnownSidType.BuiltinAdministratorsSid, PipeAccessRights.FullControl);
        Allow(WellKnownSidType.InteractiveSid, PipeAccessRights.ReadWrite);
        return security;
    }

    protected override void OnStart(string[] args)
    {
        // Initialised before Serve runs, since Start attaches each bridge through ProcessLifetime.
        ProcessLifetime.Initialize();
        stopping = new CancellationTokenSource();
        var token = stopping.Token;
        // Serving runs on the thread pool so OnStart returns to the service manager at once.
        serving = Task.Run(() => Serve(token));
    }

    protected override void OnStop()
    {
        // Cancel first so Serve stops accepting, then stop the bridge under the same lock Handle
        // uses.
        stopping?.Cancel();
        lock (gate) StopBridge();
        // Waiting at most 3 s keeps shutdown bounded; errors from the serving task are ignored.
        try { serving?.Wait(TimeSpan.FromSeconds(3)); }
        catch { }
    }

    private async Task Serve(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // One instance only, so clients are served one at a time; the pipe is disposed
                // before the catch runs, freeing the name for the next loop.
                using var pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, Security());
                await pipe.WaitForConnectionAsync(token);
                // Only this same executable may drive the service; anything else is dropped unserved.
                if (!string.Equals(TunnelPeer.Image(TunnelPeer.ClientProcessId(pipe)), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                {
                    pipe.Disconnect();
                    continue;
                }
                // Requests are served until a read fails when the client closes, which throws into
                // the catch and restarts with a new pipe.
                while (!token.IsCancellationRequested)
                {
                    var request = await TunnelWire.Read(pipe, token);
                    JsonObject reply;
                    // The lock keeps a request from racing OnStop over the bridge.
                    lock (gate) reply = Handle(request);
                    await TunnelWire.Write(pipe, reply, token);
                }
            }
            catch
            {
                // A failed connection never ends the loop; the pause avoids spinning on a persistent failure.
                if (!token.IsCancellationRequested) token.WaitHandle.WaitOne(100);
            }
        }
    }

    private JsonObject Handle(JsonObject request)
    {
        try
        {
            switch (request["command"]?.GetValue<string>())
            {
                case "start":
                    Start(request["config"] as JsonObject ?? throw new InvalidDataException("Missing config"));
                    return new JsonObject { ["ok"] = true };
                case "stop":
                    StopBridge();
                    return new JsonObject { ["ok"] = true };
                case "status":
                    return new JsonObject { ["ok"] = true, ["running"] = bridge is { HasExited: false } };
                default:
                    throw new InvalidDataException("Unknown command");
            }
        }
        catch (Exception e)
        {
            // Every failure becomes an error reply, so a bad request does not end the connection.
            return new JsonObject { ["ok"] = false, ["error"] = e.Message };
        }
    }

    private void Start(JsonObject config)
    {
        // At most one bridge runs; starting always replaces the previous one.
        StopBridge();
        // The LocalSystem profile folder is reachable only by SYSTEM and administrators, so
        // standard users can neither read the credentials nor plant links there.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraVex");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "bridge.json");
        // The config is rewritten on every start, overwriting the last one.
        File.WriteAllText(file, config.ToJsonString());
        var exe = Path.Combine(AppContext.BaseDirectory, "runtime", "sing-box", "sing-box.exe");
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(exe)!, ArgumentList = { "run", "-c", file }
            }
        };
        string? last = null;
        // Standard output is drained and discarded so the child cannot block on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        // Only the last non-blank stderr line is kept, for the exit error.
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) last = e.Data; };
        process.Start();
        // The field is set before Attach so StopBridge can kill the process if attaching fails.
        bridge = process;
        try { ProcessLifetime.Attach(process); }
        catch { StopBridge(); throw; }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Still running after 3 s counts as started; an earlier exit is reported as an error.
        if (!process.WaitForExit(3000)) return;
        // The parameterless wait drains the redirected streams so the last stderr line is known.
        process.WaitForExit();
        bridge = null;
        int code = process.ExitCode;
        process.Dispose();
        throw new IOException($"sing-box exited with code {code}: {last}");
    }

    private void StopBridge()
    {
        var process = bridge;
        // The field is cleared first, so a second call finds nothing to stop.
        bridge = null;
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                // Kill(true) ends the whole process tree; an exit racing this is swallowed below.
                process.Kill(true);
                process.WaitForExit(3000);
            }
        }
        catch { }
        process.Dispose();
    }
}
