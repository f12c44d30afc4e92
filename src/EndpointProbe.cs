/*
 * Measures latency to the first server endpoint in an xray-style config, either by a TCP probe or
 * by one ICMP echo through the Windows IP helper API. Endpoint extracts host and port, Run picks
 * the method and resolves the addresses, and Icmp performs the blocking echo on a pool thread.
 * Icmp returns a positive round-trip time in milliseconds, -1 for a failed or unanswered echo, and
 * -3 when ICMP cannot be used.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace FreeVpn;
static class EndpointProbe
{
    [DllImport("iphlpapi.dll",SetLastError=true)] static extern nint IcmpCreateFile();
    [DllImport("iphlpapi.dll",SetLastError=true)] static extern nint Icmp6CreateFile();
    [DllImport("iphlpapi.dll",SetLastError=true)] static extern bool IcmpCloseHandle(nint handle);
    [DllImport("iphlpapi.dll",SetLastError=true)] static extern uint IcmpSendEcho2Ex(nint handle,nint evt,nint apc,nint context,uint source,uint target,nint data,ushort size,nint options,nint reply,uint replySize,uint timeout);
    [DllImport("iphlpapi.dll",SetLastError=true)] static extern uint Icmp6SendEcho2(nint handle,nint evt,nint apc,nint context,nint source,nint target,nint data,ushort size,nint options,nint reply,uint replySize,uint timeout);
    /// <summary>
    /// Scans the outbounds in order, skips the freedom, blackhole and dns protocols, and returns
    /// the first one that has an address. The server object is the first entry of settings.vnext or
    /// settings.servers, or settings itself when neither array exists. A missing, unparsable or
    /// non-positive port becomes 443, so port "0" yields 443. Throws FormatException when no
    /// outbound qualifies.
    /// </summary>
    internal static (string host,int port) Endpoint(JsonObject config)
    {
        foreach (var outbound in config["outbounds"]!.AsArray().OfType<JsonObject>())
        {
            if (new[]{"freedom","blackhole","dns"}.Contains(outbound["protocol"]?.GetValue<string>())) continue;
            var settings=outbound["settings"] as JsonObject;
            var servers=settings?["vnext"] as JsonArray ?? settings?["servers"] as JsonArray;
            var server=servers?.FirstOrDefault() as JsonObject ?? settings;
            var host=server?["address"]?.GetValue<string>(); if(host is null) continue;
            int.TryParse(server?["port"]?.ToString(),out var port);
            return (host,port>0?port:443);
        }
        throw new FormatException("No server endpoint");
    }
    /// <summary>
    /// Any method other than TCP uses ICMP. The blocking echo runs via Task.Run so the caller's
    /// thread is not held for up to the 2200 ms timeout.
    /// </summary>
    internal static async Task<int> Run(Profile profile,string method,CancellationToken token)
    {
        var (host,port)=Endpoint(profile.Config);
        if(method=="TCP") return await DirectNetwork.TcpProbe(host,port,token);
        var (destination,source)=await DirectNetwork.IcmpAddresses(host,token);
        return await Task.Run(()=>Icmp(destination,source,token),token);
    }
    static int Icmp(IPAddress target,IPAddress source,CancellationToken token)
    {
        // Writes the family at offset 0, the 16 address bytes at 8 and the scope id at 24 into the
        // 28-byte buffer. Port and flow info stay zero from the fresh array.
        void Address(nint pointer,IPAddress address)
        {
            // SOCKADDR_IN6: family, port, flowinfo, address, scope id.
            var bytes=new byte[28];
            BitConverter.GetBytes((ushort)AddressFamily.InterNetworkV6).CopyTo(bytes,0);
            address.GetAddressBytes().CopyTo(bytes,8);
            BitConverter.GetBytes((uint)address.ScopeId).CopyTo(bytes,24);
            Marshal.Copy(bytes,0,pointer,28);
        }
        // Cancellation is only checked before and after the send. The native call itself is not
        // interrupted.
        token.ThrowIfCancellationRequested();
        bool ipv6=target.AddressFamily==AddressFamily.InterNetworkV6;
        var handle=ipv6?Icmp6CreateFile():IcmpCreateFile();
        // An invalid handle returns before any buffer is allocated, so the finally block never
        // sees it.
        if(handle==new IntPtr(-1)) return -3;
        var data=Marshal.AllocHGlobal(16); var reply=Marshal.AllocHGlobal(512);
        nint sourceAddress=Marshal.AllocHGlobal(28),targetAddress=Marshal.AllocHGlobal(28);
        try
        {
            // The 16-byte echo payload is all zeros.
            Marshal.Copy(new byte[16],0,data,16);
            uint count;
            // IPv6 passes sockaddr buffers. IPv4 passes each address as a uint built from its
            // network-order bytes, which keeps that byte order in memory on little-endian
            // machines.
            if(ipv6)
            {
                Address(sourceAddress,source); Address(targetAddress,target);
                count=Icmp6SendEcho2(handle,nint.Zero,nint.Zero,nint.Zero,sourceAddress,targetAddress,data,16,nint.Zero,reply,512,2200);
            }
            else count=IcmpSendEcho2Ex(handle,nint.Zero,nint.Zero,nint.Zero,
                BitConverter.ToUInt32(source.GetAddressBytes()),BitConverter.ToUInt32(target.GetAddressBytes()),data,16,nint.Zero,reply,512,2200);
            token.ThrowIfCancellationRequested();
            // A zero count means no reply was stored. The listed Win32 errors give -3, like a
            // missing ICMP handle, and any other error gives -1.
            if(count==0)
            {
                var error=Marshal.GetLastWin32Error();
                return error is 5 or 50 or 120 ? -3 : -1;
            }
            // The reply status sits after the reply address, at offset 4 for IPv4 and 28 for IPv6,
            // and the round-trip time follows at 8 or 32. Status 0 means success, and a 0 ms time
            // is raised to 1 so success stays positive.
            return Marshal.ReadInt32(reply,ipv6?28:4)==0
                ? Math.Max(1,Marshal.ReadInt32(reply,ipv6?32:8)) : -1;
        }
        finally
        {
            // The handle and all four buffers are released on every path, including cancellation.
            IcmpCloseHandle(handle);
            Marshal.FreeHGlobal(data); Marshal.FreeHGlobal(reply);
            Marshal.FreeHGlobal(sourceAddress); Marshal.FreeHGlobal(targetAddress);
        }
    }
}
