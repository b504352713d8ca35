namespace QuariMex.Client;

/// <summary>Separates launch-driven service startup from explicit launches while ownership is briefly contended.</summary>
public static class StartupLaunch
{
    /// <summary>
    /// Only exactly one argument, "--startup", counts as automatic. Any other argument list is
    /// explicit.
    /// </summary>
    public static bool IsAutomatic(string[] args) => args is ["--startup"];

    /// <summary>Only an explicit launch should present the existing-copy message.</summary>
    public static bool ShowOwnershipError(string[] args) => !IsAutomatic(args);

    public static T? TryAcquire<T>(string[] args, Func<bool, T> acquire, Action showOwnershipError) where T : class
    {
        // acquire receives true for explicit launches. Denied access yields null, and automatic
        // startup stays silent.
        try { return acquire(!IsAutomatic(args)); }
        catch (UnauthorizedAccessException)
        {
            if (ShowOwnershipError(args)) showOwnershipError();
            return null;
        }
    }
}
