/*
 * Runs a consent exchange through Native, opens the desktop application on an STA thread and maps
 * each outcome to an exit code, auditing most outcomes.
 */
using QuariMex.Client;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (!Native.TryValidateInstallDirectory(AppContext.BaseDirectory, out var installRoot))
            return 23;
        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive on Ctrl+C, so the pending await throws and the
        // canceled branch still audits and confirms.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        try
        {
            var request = await Native.ReceiveConsentRequestAsync(cancellation.Token);
            var authorized = await Native.AuthorizeAsync(cancellation.Token);
            if (authorized != true)
            {
                // Null returns 126 without an audit, while false is audited as denied and returns
                // 20.
                if (authorized == null)
                {
                    return 126;
                }
                Native.WriteAudit("consent_bridge.authorization", "denied");
                return 20;
            }
            Exception? failure = null;
            // The COM work needs an STA thread; Join makes the captured failure visible before it
            // is read.
            var thread = new Thread(() =>
            {
                try { InteractiveDesktop.Open(installRoot); }
                catch (Exception exception) { failure = exception; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                Native.WriteAudit("consent_bridge.failure", "shell_open_failed");
                // CancellationToken.None lets the failure report go out even after cancellation.
                await Native.ConfirmOpenDesktopAsync(CancellationToken.None, "failed");
                return 24;
            }
            var result = await Native.ConfirmOpenDesktopAsync(cancellation.Token);
            Native.WriteAudit("consent_bridge.result", result.ToString().ToLowerInvariant());
            // Only Authorized returns 0; any other result returns 21.
            return result == ConsentResult.Authorized ? 0 : 21;
        }
        catch (OperationCanceledException)
        {
            Native.WriteAudit("consent_bridge.result", "canceled");
            await Native.ConfirmOpenDesktopAsync(CancellationToken.None, "canceled");
            return 126;
        }
        catch (Exception)
        {
            Native.WriteAudit("consent_bridge.result", "failed");
            await Native.ConfirmOpenDesktopAsync(CancellationToken.None, "failed");
            return 24;
        }
    }
}
