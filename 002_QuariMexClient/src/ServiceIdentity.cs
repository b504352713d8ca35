using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuariMex.Client;

/// <summary>Checks, right after connecting and before anything is sent, that the pipe is served by
/// the service account.</summary>
internal static class ServiceIdentity {
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int option, out PeerCredentials value,
        ref uint length);

    [StructLayout(LayoutKind.Sequential)]
    private struct PeerCredentials { public int Process; public uint User; public uint Group; }

    /// <summary>
    /// On Windows the server process must run in session 0, where services run. Elsewhere the
    /// pipe is a Unix socket whose peer must run as root. A failing system call throws
    /// Win32Exception.
    /// </summary>
    public static void Verify(NamedPipeClientStream pipe) {
        if (OperatingSystem.IsWindows()) {
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var process) ||
                !ProcessIdToSessionId(process, out var session))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            if (session != 0) throw new UnauthorizedAccessException("The pipe is not served by a service.");
            return;
        }
        var length = (uint)Marshal.SizeOf<PeerCredentials>();
        if (getsockopt((int)pipe.SafePipeHandle.DangerousGetHandle(), SolSocket, SoPeerCred,
                out var peer, ref length) != 0)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        if (peer.User != 0) throw new UnauthorizedAccessException("The pipe is not served by a service.");
    }
}
