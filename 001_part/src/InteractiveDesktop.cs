/*
 * Starts the installed desktop application through the interactive desktop's shell window rather
 * than by launching it directly, so the shell process starts it. Open resolves the executable
 * under the install root and finds the shell window through a late-bound COM object. It then
 * checks that the window's owner is explorer.exe in this session, with an unelevated token in a
 * fixed integrity range that is not a system or anonymous identity. Each failed check throws, and
 * callers must run Open on an STA thread.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

internal static class InteractiveDesktop
{
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int information, out int value, int size, out int returned);

    /// <summary>
    /// Second binding of the same export with a raw buffer; a zero-size call only reports the size
    /// needed.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "GetTokenInformation", SetLastError = true)]
    private static extern bool GetTokenBuffer(nint token, int information, nint buffer, int size, out int returned);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthorityCount(nint sid);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthority(nint sid, uint index);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    internal static string ResolveApplicationPath(string installRoot)
    {
        // A relative root is rejected so the result never depends on the current directory;
        // GetFullPath collapses any dot segments.
        if (!Path.IsPathFullyQualified(installRoot))
            throw new ArgumentException("Install root must be absolute.");
        return Path.GetFullPath(Path.Combine(installRoot, "service", "desktop", "QuariMex.App.exe"));
    }

    public static void Open(string installRoot)
    {
        var executable = ResolveApplicationPath(installRoot);
        if (!File.Exists(executable))
            throw new IOException("Desktop unavailable.");
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")))!;
        object location = 0, root = 0;
        object desktop = shell.FindWindowSW(ref location, ref root, 8, out int handle, 1);
        // A null object or zero handle means no shell window was found.
        if (desktop == null || handle == 0)
            throw new IOException("Interactive shell unavailable.");
        GetWindowThreadProcessId(handle, out var shellPid);
        // The checked cast throws rather than wrapping a large id into a different process id.
        using var explorer = Process.GetProcessById(checked((int)shellPid));
        // A null MainModule file name fails the case-insensitive comparison, so it is rejected
        // like a wrong path.
        if (explorer.SessionId != Process.GetCurrentProcess().SessionId ||
            !string.Equals(explorer.MainModule?.FileName, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException();
        if (!OpenProcessToken(explorer.Handle, 8u, out var token))
            throw new UnauthorizedAccessException();
        try
        {
            // A failed query or any non-zero value rejects the shell.
            if (!GetTokenInformation(token, 20, out var elevated, sizeof(int), out _) || elevated != 0)
                throw new UnauthorizedAccessException();
            GetTokenBuffer(token, 25, 0, 0, out var size);
            // The size is checked to be between 1 and 4096 before anything is allocated.
            if (size <= 0 || size > 4096) throw new UnauthorizedAccessException();
            var info = Marshal.AllocHGlobal(size);
            try
            {
                if (!GetTokenBuffer(token, 25, info, size, out _))
                    throw new UnauthorizedAccessException();
                // The buffer begins with a pointer to the SID, so the SID must be read before
                // FreeHGlobal runs.
                var sid = Marshal.ReadIntPtr(info);
                var count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                if (count == 0) throw new UnauthorizedAccessException();
                var level = Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
                // The last sub-authority must fall in 8192 up to, but not including, 12288; for
                // example 8192 passes while 12288 or 4096 throws.
                if (level < 8192 || level >= 12288)
                    throw new UnauthorizedAccessException();
            }
            finally { Marshal.FreeHGlobal(info); }
            using var identity = new WindowsIdentity(token);
            if (identity.User == null || identity.IsSystem || identity.IsAnonymous)
                throw new UnauthorizedAccessException();
        }
        finally { CloseHandle(token); }
        ((dynamic)desktop).Document.Application.ShellExecute(executable, "",
            Path.GetDirectoryName(executable), "open", 1);
    }
}
