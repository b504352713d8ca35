/*
 * Runs the desktop client as a single-instance tray application. Startup claims the
 * single-instance handle and decides from the arguments whether to continue, then wires one
 * service session to a view model, the main window and a tray menu before starting the session.
 * The view model marshals session state onto the dispatcher, turns it into bindable text, screen
 * flags and commands, and sends user actions back through the session. Closing the window only
 * hides it. Quitting goes from the view model's QuitRequested event to QuitAsync, and OnExit
 * repeats the cleanup for exits that bypass QuitAsync.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using QuariMex.Client;

namespace QuariMex.App;

public partial class App : Application
{
    /// <summary>
    /// Cancelled in OnExit so that an automatic launch still waiting for the startup preference
    /// stops waiting and OnStartup returns without building anything.
    /// </summary>
    private readonly CancellationTokenSource startup = new();
    private SingleInstance? instance;
    private ServiceSession? session;
    private NotifyIcon? tray;
    private Icon? trayIcon;
    private MainViewModel? model;
    /// <summary>
    /// Set only by QuitAsync. Once set, window activation, hide-on-close and a second quit are
    /// skipped, and OnExit leaves the already disposed session alone.
    /// </summary>
    private bool closing;
    /// <summary>
    /// Limits the balloon check to the first hide in this process; the marker file in
    /// FirstTrayNotice limits it across runs.
    /// </summary>
    private bool notified;
    private ToolStripMenuItem? statusItem;
    private ToolStripMenuItem? earningsItem;
    private ToolStripMenuItem? pauseItem;

    /// <summary>
    /// This method is async void, so the await below hands control back to the dispatcher, and
    /// activations from other launches can run while an automatic start is still deciding.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A null result ends startup. A secondary instance releases its handle before shutting
        // down, so only the primary keeps listening.
        instance = StartupLaunch.TryAcquire(e.Args, signal => new SingleInstance(signalSecondary: signal), () =>
            MessageBox.Show(
                "QuariMex is already owned by another Windows session, or its activation channel is unavailable.",
                "QuariMex",
                MessageBoxButton.OK,
                MessageBoxImage.Information));
        if (instance is null) { Shutdown(); return; }
        if (!instance.IsPrimary)
        {
            instance.Dispose(); instance = null; Shutdown(); return;
        }
        var activation = new StartupActivation();
        // Signals from later launches are marshalled onto the UI thread. They record a manual
        // request before showing the window, which is also what an automatic start checks below.
        instance.Listen(() => Dispatcher.BeginInvoke(() => { activation.RequestManual(); ActivateWindow(); }));
        var automatic = StartupLaunch.IsAutomatic(e.Args);
        if (automatic)
        {
            bool launch;
            // An automatic launch continues only when the wait yields true. Cancellation means
            // OnExit is already running, so the method just returns instead of calling Shutdown
            // again.
            try { launch = await activation.WaitAsync(token => StartupPreference.ShouldLaunchAsync(token), startup.Token); }
            catch (OperationCanceledException) { return; }
            if (!launch) { Shutdown(); return; }
        }
        else if (e.Args.Length != 0)
        {
            // Any other non-empty argument list is not a recognised launch, so the process exits
            // before a session exists.
            Shutdown(); return;
        }
        var serviceSession = new ServiceSession();
        session = serviceSession;
        model = new MainViewModel(serviceSession, new FileOnboardingProgress());
        MainWindow = new MainWindow { DataContext = model };
        MainWindow.Closing += WindowClosing;
        var menu = new ContextMenuStrip();
        // The status and earnings items are disabled because they only display text; the pause
        // item follows PauseCommand's CanExecute.
        statusItem = new ToolStripMenuItem(model.TrayStatus) { Enabled = false };
        earningsItem = new ToolStripMenuItem(model.TrayEarnings) { Enabled = false };
        pauseItem = new ToolStripMenuItem("Pause") { Enabled = model.PauseCommand.CanExecute(null) };
        pauseItem.Click += (_, _) => model.PauseCommand.Execute(null);
        menu.Items.AddRange(new ToolStripItem[]
        {
            statusItem,
            earningsItem,
            pauseItem,
            new ToolStripMenuItem("Open QuariMex", null, (_, _) => { activation.RequestManual(); ActivateWindow(); }),
            new ToolStripMenuItem("Quit QuariMex", null, (_, _) => model.QuitCommand.Execute(null)),
        });
        // The icon is loaded at the system small-icon size. The resource stream is closed once the
        // Icon is built, while the Icon itself lives in trayIcon until OnExit.
        using (var resource = GetResourceStream(new Uri("pack://application:,,,/QuariMex.App;component/quarimex.ico"))!.Stream)
            trayIcon = new Icon(resource, SystemInformation.SmallIconSize);
        tray = new NotifyIcon
        {
            Icon = trayIcon,
            Text = "QuariMex",
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => { activation.RequestManual(); ActivateWindow(); };
        // The view model raises changes with a null property name, so every change rewrites all
        // three tray item texts and the pause item's enabled state.
        model.PropertyChanged += (_, _) =>
        {
            statusItem!.Text = model.TrayStatus;
            earningsItem!.Text = model.TrayEarnings;
            pauseItem!.Text = model.PauseLabel;
            pauseItem.Enabled = model.PauseCommand.CanExecute(null);
        };
        model.QuitRequested += QuitAsync;
        if (automatic)
        {
            // Only automatic launches subscribe, letting a background start raise the window when
            // ShouldOpenForStatus picks out a reported state.
            model.StateUpdated += state =>
            {
                if (activation.ShouldOpenForStatus(state)) ActivateWindow();
            };
        }
        // Manual launches show the window at once. Automatic ones show it only if a manual request
        // arrived during the wait.
        if (!automatic || activation.ManualRequested)
        {
            MainWindow.Show();
        }
        // The session starts last, so its first Changed event finds the model, window and tray
        // already hooked up.
        serviceSession.Start();
    }

    private void ActivateWindow()
    {
        // After quitting has begun, the window must not come back, even if a tray click or an
        // activation signal is still queued.
        if (closing || MainWindow is null) return;
        MainWindow.Show();
        if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    /// <summary>
    /// Turns the window's close button into hide-to-tray. The close is cancelled unless QuitAsync
    /// has already set closing.
    /// </summary>
    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closing) return;
        e.Cancel = true;
        MainWindow!.Hide();
        if (notified) return;
        notified = true;
        // The balloon appears at most once per process, and only if FirstTrayNotice reports this
        // as the first time.
        if (!FirstTrayNotice()) return;
        tray?.ShowBalloonTip(4000, "QuariMex", "QuariMex is active in the background.",
            ToolTipIcon.Info);
    }

    /// <summary>
    /// Uses a marker file under local application data. A missing marker is created with CreateNew,
    /// and that creation is what counts as the first notice.
    /// </summary>
    private static bool FirstTrayNotice()
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuariMex", "UI");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "tray-notice-shown");
            if (File.Exists(path)) return false;
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            return true;
        }
        catch (Exception exception)
            when (exception is IOException or System.UnauthorizedAccessException)
        {
            // IO and access errors count as a first notice. When the folder cannot be written, or
            // another process creates the marker between the check and CreateNew, the balloon may
            // show again.
            return true;
        }
    }

    /// <summary>
    /// Shuts down in a fixed order: stop view-model updates, ask the service to quit, warn if that
    /// was not confirmed, dispose the session, tray and instance handle, then Shutdown.
    /// </summary>
    private async Task QuitAsync()
    {
        if (closing) return;
        closing = true;
        // Stopping updates first keeps session changes arriving during the quit from redrawing the
        // view or firing commands.
        model?.StopUpdates();
        var quit = await QuitConfirmation.TryAsync(async () =>
        {
            // With no session the quit counts as unconfirmed, which gives false and leads to the
            // warning.
            var confirmed = session is not null;
            if (confirmed) confirmed = await session!.QuitAsync();
            return confirmed;
        });
        // An unconfirmed quit still tears the client down; the user is only told that sharing may
        // still be running.
        if (!quit)
        {
            MessageBox.Show(
                "The service did not confirm Quit. Sharing may still be running. Reopen QuariMex to check its state.",
                "Quit not confirmed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Dispose failures are swallowed so the tray and instance handle are still released and
        // Shutdown still runs.
        if (session is not null) { try { await session.DisposeAsync(); } catch (Exception) { } }
        tray?.Dispose();
        instance?.Dispose(); instance = null;
        Shutdown();
    }

    /// <summary>
    /// Runs for every exit, including one started by QuitAsync. The session is disposed here only
    /// when QuitAsync did not do it, and this blocks the UI thread until disposal finishes.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        startup.Cancel();
        model?.StopUpdates();
        if (!closing && session is not null)
        {
            try { session.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
            catch (Exception) { }
        }
        tray?.Dispose();
        trayIcon?.Dispose();
        instance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>
/// Binding surface for the main window. It holds the last AppState from the session, derives all
/// display text and screen flags from it, and routes commands back to the session. After
/// StopUpdates every command is disabled and late results are dropped.
/// </summary>
public sealed class MainViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly ServiceSession session;
    private readonly IReadOnlyList<string> downloadHosts;
    private readonly string installedVersion;
    private readonly Action<string> openBrowser;
    /// <summary>
    /// Placeholder until the first Changed event arrives; the derived properties show their
    /// unavailable or loading texts until then.
    /// </summary>
    private AppState state = new(false, null, null, null, null, null, false);
    private bool busy;
    private string error = "";
    private bool stopped;
    private LinkRefresh? issuedCode;
    private bool requestingCode;
    /// <summary>
    /// Bumped whenever an outstanding code request must be discarded. RequestCodeAsync captures the
    /// value and ignores a result whose generation no longer matches.
    /// </summary>
    private long linkGeneration;
    /// <summary>
    /// Ticks once a second while updates run, so CodeValidity counts down and CanOpenLink notices
    /// expiry without a new state.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer linkTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private LinkCode? linkCode => issuedCode?.Code;
    private LinkIssuance? Issuance => state.Service?.LinkIssuance;
    /// <summary>
    /// A code can be opened only if updates are running, no request is in flight, the service
    /// allows control, the code has not expired, the current issuance accepts its revision and the
    /// session still accepts the code.
    /// </summary>
    private bool CanOpenLink
    {
        get
        {
            var code = issuedCode;
            return !stopped && !requestingCode && state.CanControl && code?.Code?.IsExpired == false &&
                Issuance?.CanUse(code.Revision) == true && session.CanUseLinkCode(code);
        }
    }

    public string LinkRequestLabel
    {
        get
        {
            var issuance = Issuance;
            if (issuance?.Busy == true) return "Requesting a code…";
            // For example, an allowed, non-rejected issuance with RetrySeconds 12 gives "Request
            // new code (12s)"; zero seconds drops the countdown.
            return issuance is { Allowed: true, Rejected: false, RetrySeconds: > 0 }
                ? $"Request new code ({issuance.RetrySeconds}s)"
                : "Request new code";
        }
    }

    /// <summary>
    /// Blank unless the code is openable, so an expired or revoked code is never shown.
    /// </summary>
    public string Code => CanOpenLink ? linkCode!.Code : "";

    public string CodeValidity => requestingCode
        ? "Requesting a code…"
        : linkCode is null
            ? ""
            : linkCode.IsExpired
                ? "Code expired. Request a new code."
                : $"Valid for {Math.Ceiling(linkCode.Remaining.TotalSeconds)} seconds. Complete linking in your browser; confirmation is pending.";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public event Func<Task>? QuitRequested;
    public event Action? CommandFailure;
    internal event Action<AppState>? StateUpdated;
    /// <summary>
    /// On the introduction screen, after local agreement and before the service reports consent,
    /// this shows a synchronizing message instead of the service status.
    /// </summary>
    public string Status => !state.Connected || !ShowIntroduction || !Onboarding.Accepted ||
        state.Service?.ConsentGranted == true
        ? state.Status
        : "Agreement recorded. Synchronizing service…";
    public string AccountStatus => state.Service?.Backend?.Message ?? "Loading account status…";
    public string TrayStatus => state.TrayStatus;
    public string TrayEarnings => state.TrayEarnings;
    public string PauseLabel => state.PauseLabel;
    public string DeviceName => Environment.MachineName;
    public string Version => "Version " + installedVersion;
    /// <summary>
    /// An offer is exposed only when control is allowed and IsAllowed accepts it against the
    /// installed version and the approved download hosts.
    /// </summary>
    private UpdateOffer? CurrentUpdate => state.CanControl &&
        state.Service?.Update?.IsAllowed(installedVersion, downloadHosts) == true
            ? state.Service.Update : null;
    public bool HasUpdate => !stopped && CurrentUpdate is not null;
    public string UpdateVersion => CurrentUpdate is { } update ? "Version " + update.Version : "";
    public string Error => error;
    /// <summary>
    /// Integer division splits the minutes, so 135 minutes with a cap of 480 reads "2h 15m / 8h".
    /// </summary>
    public string TodayTime => state.Today is { } today
        ? $"{today.Minutes / 60}h {today.Minutes % 60}m / {today.CapMinutes / 60}h"
        : "Unavailable / 8h";
    public string TodayAmount => "Earned today: " + AppState.Usd(state.Today?.EstimatedAmount);
    public string Balance => AppState.Usd(state.AvailableBalance);
    public int PaidMinutes => state.Today?.Minutes ?? 0;
    public bool HasToday => state.Today is not null;
    public decimal BalanceProgress => state.AvailableBalance ?? 0;
    public string Rate => "Country tier and per-minute rate: " + (state.TierAndRate ?? "Unavailable");
    public string LinkStatus => state.Linked switch
    {
        true => "This device is linked.",
        false => "This device is waiting to be linked.",
        _ => "Link status unavailable.",
    };
    public bool? AllowSharing => state.Service?.AllowSharing;
    public bool? Startup => state.Service?.LaunchOnStartup;
    public ConsentOnboarding Onboarding { get; }
    public AppNavigation Navigation { get; }
    public bool ShowConnecting => Navigation.Screen == AppScreen.Connecting;
    public bool ShowTerms => Navigation.Screen == AppScreen.Terms;
    public bool ShowIntroduction => Navigation.Screen == AppScreen.Introduction;
    public bool ShowLinking => Navigation.Screen == AppScreen.Linking;
    public bool ShowMain => Navigation.Screen == AppScreen.Main;
    public bool ShowSettings => Navigation.Screen == AppScreen.Settings;
    public bool CanOpenSettings => Navigation.CanOpenSettings && !ShowSettings;
    public RelayCommand ContinueCommand { get; }
    public RelayCommand SettingsCommand { get; }
    public RelayCommand BackCommand { get; }
    public string TermsText => LegalDocuments.Terms;
    public string PrivacyText => LegalDocuments.Privacy;
    public RelayCommand AgreeCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand SharingCommand { get; }
    public RelayCommand StartupCommand { get; }
    public RelayCommand LinkCodeCommand { get; }
    public RelayCommand OpenLinkCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand DownloadUpdateCommand { get; }
    public RelayCommand QuitCommand { get; }

    private static string InstalledVersion { get; } =
        System.Reflection.CustomAttributeExtensions
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(typeof(MainViewModel).Assembly)
            ?.InformationalVersion ?? "";

    /// <summary>
    /// The public constructor supplies the real version, the approved hosts and a shell-execute
    /// browser launcher; the internal one lets these be passed in.
    /// </summary>
    public MainViewModel(ServiceSession session, IOnboardingProgress? progress = null) : this(
        session,
        progress,
        InstalledVersion,
        UpdateOffer.ApprovedDownloadHosts,
        url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }))
    {
    }

    internal MainViewModel(
        ServiceSession session,
        IOnboardingProgress? progress,
        string installedVersion,
        IReadOnlyList<string> downloadHosts,
        Action<string> openBrowser)
    {
        this.session = session;
        this.downloadHosts = downloadHosts;
        this.installedVersion = installedVersion;
        this.openBrowser = openBrowser;
        // Without stored progress, onboarding state is kept in memory and does not survive a
        // restart.
        progress ??= new MemoryOnboardingProgress();
        Navigation = new AppNavigation(progress);
        // The terms step is treated as pending when the stored progress reads Terms.
        Onboarding = new ConsentOnboarding(session, progress.Read() == OnboardingStep.Terms);
        AgreeCommand = new RelayCommand(AgreeAsync, () => !stopped && Onboarding.CanAgree, CommandFailed);
        ContinueCommand = new RelayCommand(() =>
        {
            Navigation.Continue();
            Notify();
            return Task.CompletedTask;
        },
            () => !stopped && ShowIntroduction, CommandFailed);
        SettingsCommand = new RelayCommand(() =>
        {
            Navigation.OpenSettings();
            Notify();
            return Task.CompletedTask;
        },
            () => !stopped && CanOpenSettings, CommandFailed);
        BackCommand = new RelayCommand(() =>
        {
            Navigation.Back();
            Notify();
            return Task.CompletedTask;
        },
            () => !stopped && ShowSettings, CommandFailed);
        Onboarding.PropertyChanged += (_, _) => Notify();
        // Sends resume or pause based on the last reported state, so a click made before a state
        // update acts on that older state.
        PauseCommand = new(() => RunAsync(state.Service?.Paused == true ? "resume" : "pause", new { }), CanControl, CommandFailed);
        SharingCommand = new(() => RunAsync("set_setting", new { key = "allowSharing", value = !state.Service!.AllowSharing }), CanControl, CommandFailed);
        StartupCommand = new(() => RunAsync("set_setting", new { key = "launchOnStartup", value = !state.Service!.LaunchOnStartup }), CanControl, CommandFailed);
        // Requests stay blocked while one is in flight and while the issuance does not allow a new
        // request, for example during a retry countdown.
        LinkCodeCommand = new(RequestCodeAsync, () => CanControl() && !requestingCode && Issuance?.CanRequest == true, CommandFailed);
        OpenLinkCommand = new(() => { OpenLink(); return Task.CompletedTask; }, () => CanOpenLink, CommandFailed);
        // No CanExecute is given; Open ignores destinations it does not recognise.
        OpenCommand = new(parameter => Open(parameter as string), null, CommandFailed);
        DownloadUpdateCommand = new(() =>
        {
            if (!stopped && CurrentUpdate is { } update)
            {
                try { openBrowser(update.DownloadUrl); }
                catch (System.ComponentModel.Win32Exception)
                {
                    error = "Could not open your browser.";
                    Notify();
                }
            }
            return Task.CompletedTask;
        }, () => HasUpdate, CommandFailed);
        QuitCommand = new(async () => { if (QuitRequested is not null) await QuitRequested(); }, null, CommandFailed);
        // The timer starts here and runs until StopUpdates.
        session.Changed += OnChanged; linkTimer.Tick += OnLinkTick; linkTimer.Start();
    }

    private void OnLinkTick(object? sender, EventArgs e) { if (!stopped) Notify(); }

    /// <summary>
    /// Every RelayCommand gets this as its failure callback. After StopUpdates it does nothing, so
    /// late failures during shutdown show no error.
    /// </summary>
    private void CommandFailed()
    {
        if (stopped) return;
        error = "The action was not confirmed. Check the current state before retrying.";
        Notify();
        CommandFailure?.Invoke();
    }
    private bool CanControl() => !busy && !stopped && state.CanControl;
    /// <summary>
    /// Session events are marshalled onto the dispatcher, so all state fields are changed only on
    /// the UI thread.
    /// </summary>
    private void OnChanged(AppState next) => Application.Current.Dispatcher.BeginInvoke(() =>
    {
        if (stopped) return;
        // Losing control, or an issuance that no longer allows the existing code, cancels any
        // in-flight request through the generation and drops the current code.
        if (!next.CanControl || next.Service?.LinkIssuance is not { ExistingCodeAllowed: true, Rejected: false })
        {
            linkGeneration++;
            issuedCode = null;
        }
        else
        {
            var code = issuedCode;
            if (code is not null && !session.CanUseLinkCode(code)) issuedCode = null;
        }
        // State is stored before onboarding and navigation update. StateUpdated fires last so
        // listeners see the screen already chosen for this state.
        state = next; Onboarding.Update(next); Navigation.Update(next); Notify(); StateUpdated?.Invoke(next);
    });
    private async Task AgreeAsync()
    {
        await Onboarding.AgreeAsync();
        // Moves to the introduction only if agreement was accepted and updates are still running.
        if (stopped || !Onboarding.Accepted) return;
        Navigation.ShowIntroduction();
        Notify();
    }
    /// <summary>
    /// Stops the view model for good. Bumping the generation discards any in-flight code request,
    /// and unhooking the timer and session keeps later events from touching the view.
    /// </summary>
    public void StopUpdates()
    {
        stopped = true;
        linkGeneration++;
        issuedCode = null;
        linkTimer.Stop();
        linkTimer.Tick -= OnLinkTick;
        session.Changed -= OnChanged;
    }

    private async Task RequestCodeAsync()
    {
        // Clearing the old code before the await hides it while the request is pending, and the
        // captured generation identifies this request.
        var generation = ++linkGeneration;
        requestingCode = true;
        issuedCode = null;
        error = "";
        Notify();
        try
        {
            var refreshed = await session.RefreshLinkCodeAsync();
            // The result is kept only if nothing superseded the request and the session still
            // accepts the code. A warning means a replacement failed but this code is usable.
            if (!stopped && generation == linkGeneration && session.CanUseLinkCode(refreshed))
            {
                issuedCode = refreshed;
                if (refreshed.Warning is not null)
                    error = "Replacement could not be issued. You can still use the current code.";
            }
        }
        catch (ServiceCommandException exception)
        {
            // Known service error codes get specific texts; any other code falls back to a generic
            // unavailable message.
            if (!stopped && generation == linkGeneration)
                error = exception.Code switch
                {
                    "link_authentication" => "This installation could not authenticate. Contact support.",
                    "link_rate_limited" => "Please wait before requesting another code.",
                    "link_network" => "Could not reach the linking service. Try again shortly.",
                    _ => "Linking is unavailable. Try again later.",
                };
        }
        catch (Exception exception)
            when (exception is IOException or OperationCanceledException or InvalidDataException or ObjectDisposedException)
        {
            if (!stopped && generation == linkGeneration)
                error = "The code request was not confirmed. Wait before trying again.";
        }
        finally
        {
            // The flag is cleared even for superseded requests. Only one request runs at a time
            // because LinkCodeCommand is disabled while it is set.
            requestingCode = false;
            if (!stopped) Notify();
        }
    }

    private void OpenLink()
    {
        // Checked again because the code may have expired or been revoked since the button's
        // CanExecute last ran.
        if (!CanOpenLink) return;
        try { openBrowser(linkCode!.LinkingUrl); }
        catch (System.ComponentModel.Win32Exception)
        {
            error = "Could not open your browser. Type the code at quarimex.com/link.";
            Notify();
        }
    }

    /// <summary>
    /// Setting busy disables every command gated on CanControl until the call ends, so setting
    /// commands cannot overlap.
    /// </summary>
    private async Task RunAsync(string command, object? args)
    {
        busy = true; error = ""; Notify();
        try
        {
            await session.ExecuteAsync(command, args);
        }
        catch (ServiceCommandException) { error = "The service could not commit the change. Check its current state before retrying."; }
        catch (Exception exception) when (exception is IOException or OperationCanceledException) { error = "The change was not confirmed. It may still finish in the service; check the current state before retrying."; }
        finally
        {
            busy = false;
            if (!stopped) Notify();
        }
        // CommandFailure fires after the final Notify, only when an error was recorded and updates
        // are still running.
        if (!stopped && error.Length > 0) CommandFailure?.Invoke();
    }

    private void Open(string? destination)
    {
        // Only a fixed set of destination names maps to pages; anything else, including null, does
        // nothing.
        var url = destination switch
        {
            "dashboard" => "https://quarimex.com/dashboard", "link" => "https://quarimex.com/link",
            "terms" => "https://quarimex.com/terms", "privacy" => "https://quarimex.com/privacy", _ => null,
        };
        if (url is null) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { error = "Could not open your browser."; Notify(); }
    }
    /// <summary>
    /// A null property name tells bindings that every property changed; InvalidateRequerySuggested
    /// makes WPF ask each command's CanExecute again.
    /// </summary>
    private void Notify() { PropertyChanged?.Invoke(this, new(null)); CommandManager.InvalidateRequerySuggested(); }
}
