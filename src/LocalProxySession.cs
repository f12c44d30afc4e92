/*
 * Starts a private xray process as an authenticated local proxy on a free loopback port and
 * exposes an HttpClient routed through it. StartAsync prepares the config with fresh credentials,
 * applies an optional client policy, pins outbounds to the direct interface, sends the config over
 * standard input and waits until the port accepts connections. Cancelling the start token kills
 * the process tree, and DisposeAsync stops and releases it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json.Nodes;

namespace FreeVpn;
sealed class LocalProxySession:IAsyncDisposable
{
    readonly Process process; readonly CancellationTokenRegistration cancellation;
    public int Port{get;}
    /// <summary>
    /// StartAsync replaces this with the credentials the config was prepared with, so Client
    /// authenticates against this process.
    /// </summary>
    ProxyCredentials auth=ProxyCredentials.New();
    LocalProxySession(Process process,int port,CancellationToken token)
    { this.process=process; Port=port; cancellation=token.Register(Cancel); }
    public void Cancel(){try{if(!process.HasExited)process.Kill(true);}catch{}}
    internal static async Task<LocalProxySession> StartAsync(Profile profile,CancellationToken token,ClientSettings? policy=null)
    {
        token.ThrowIfCancellationRequested();
        int port;
        // Binding to port 0 lets the OS pick a free loopback port, which is then released for xray
        // to bind.
        using(var listener=new TcpListener(IPAddress.Loopback,0)) { listener.Start(); port=((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); }
        var executable=Path.Combine(AppContext.BaseDirectory,"runtime","xray","xray.exe");
        var startInfo=new ProcessStartInfo(executable)
        {
            UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(executable),
            RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,
            StandardInputEncoding=new UTF8Encoding(false)
        };
        // The config reaches xray over standard input rather than as a file.
        foreach(var argument in new[]{"run","-config","stdin:"})startInfo.ArgumentList.Add(argument);
        startInfo.Environment["XRAY_LOCATION_ASSET"]=startInfo.WorkingDirectory!;
        var auth=ProxyCredentials.New();
        var config=VpnEngine.Prepare(profile.Config,port,auth);
        if(policy is not null)
            config=ClientPolicy.Apply(config,policy,port);
        // Bootstrap receives the config before the interface pinning below is added.
        await DirectNetwork.Bootstrap(config,token);
        token.ThrowIfCancellationRequested();
        var process=Process.Start(startInfo)??throw new IOException();
        ProcessLifetime.Attach(process);
        var proxy=new LocalProxySession(process,port,token){auth=auth};
        try
        {
            // Empty handlers with asynchronous reads keep both pipes drained, so the child does
            // not block on a full output buffer.
            process.OutputDataReceived+=delegate{}; process.ErrorDataReceived+=delegate{};
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            var outboundInterface=DirectNetwork.InterfaceName();
            foreach(var outbound in config["outbounds"]!.AsArray().OfType<JsonObject>())
            {
                if(outbound["protocol"]?.GetValue<string>()=="blackhole")continue;
                outbound["streamSettings"]??=new JsonObject();
                outbound["streamSettings"]!["sockopt"]??=new JsonObject();
                // Every outbound except blackhole is bound to the direct interface name, and
                // streamSettings and sockopt are created where missing.
                outbound["streamSettings"]!["sockopt"]!["interface"]=outboundInterface;
            }
            await process.StandardInput.WriteAsync(config.ToJsonString().AsMemory(),token);
            // Closing stdin marks the end of the config for xray.
            process.StandardInput.Close();
            // Polls up to 80 times at 25 ms, about two seconds plus connect time. The first
            // accepted connection means the proxy is listening, and an exited process fails at
            // once.
            for(var i=0;i<80;i++)
            {
                token.ThrowIfCancellationRequested();
                if(process.HasExited) throw new IOException();
                try
                {
                    using var client=new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback,port,token);
                    return proxy;
                }
                catch(SocketException) {}
                await Task.Delay(25,token);
            }
            throw new IOException("Local proxy startup failed");
        }
        catch(Exception ex)
        {
            // Kills and disposes the half-started process, then rethrows the original exception
            // with its stack trace.
            await proxy.DisposeAsync(); ExceptionDispatchInfo.Capture(ex).Throw(); throw;
        }
    }
    public async ValueTask DisposeAsync()
    {
        // The registration is removed first, so the token no longer triggers Cancel during
        // disposal.
        await cancellation.DisposeAsync();
        Cancel();
        // Waits up to 4 s for exit. A timeout or failure is ignored, and the process is disposed
        // anyway.
        try{await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(4));}catch{}
        process.Dispose();
    }
    /// <summary>
    /// Each call builds a new client that the caller must dispose. It uses the session credentials,
    /// no redirects, a 4 s connect timeout, an 8 s overall timeout and a 16 MiB response buffer
    /// (16&lt;&lt;20 bytes).
    /// </summary>
    internal HttpClient Client()=>new(new SocketsHttpHandler
    {
        Proxy=auth.Proxy(Port),UseProxy=true,AllowAutoRedirect=false,ConnectTimeout=TimeSpan.FromSeconds(4)
    }){Timeout=TimeSpan.FromSeconds(8),MaxResponseContentBufferSize=16<<20};
}
