using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FreeVpn;

/// <summary>Identity of processes on the other end of the tunnel pipe.</summary>
internal static class TunnelPeer
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(nint process, uint flags, [Out] char[] name, ref uint size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint OpenServiceW(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatusEx(nint service, int level, [Out] uint[] status, uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CloseServiceHandle(nint handle);

    private const uint ProcessQueryLimitedInformation = 0x1000, ScManagerConnect = 0x1, ServiceQueryStatus = 0x4, ServiceRunning = 4;

    internal static string? Image(uint pid)
    {
        // Null when the process cannot be opened, for example because it has exited or access is
        // denied.
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == 0) return null;
        try
        {
            // 32768 characters covers long paths; on success size holds the characters written,
            // without the terminator.
            var buffer = new char[32768];
            uint size = (uint)buffer.Length;
            // A null image never equals the executable path, so such a client is refused.
            return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? new string(buffer, 0, (int)size) : null;
        }
        finally { CloseHandle(process); }
    }

    /// <summary>Process id of a running service, or 0 when it is absent, stopped or unreadable.</summary>
    internal static uint ServicePid(string name)
    {
        var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == 0) return 0;
        try
        {
            var service = OpenServiceW(manager, name, ServiceQueryStatus);
            if (service == 0) return 0;
            try
            {
                // SERVICE_STATUS_PROCESS: nine DWORDs; dwCurrentState at 1, dwProcessId at 7.
                var status = new uint[9];
                // Level 0 asks for SERVICE_STATUS_PROCESS; 36 bytes is the nine DWORDs of the
                // buffer.
                if (!QueryServiceStatusEx(service, 0, status, 36, out _)) return 0;
                // The process id is returned only while the service is running; any other state
                // gives 0.
                return status[1] == ServiceRunning ? status[7] : 0;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// SetLastError lets the Win32Exception carry the failing call's error code.
    /// </summary>
    internal static uint ClientProcessId(NamedPipeServerStream pipe) =>
        GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint pid) ? pid : throw new Win32Exception();

    internal static uint ServerProcessId(NamedPipeClientStream pipe) =>
        GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint pid) ? pid : throw new Win32Exception();
}
