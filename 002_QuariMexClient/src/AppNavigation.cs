/*
 * Chooses the screen the client shows from the last usable app state and the stored onboarding
 * step. Update keeps only states from a connected service that is not initializing, failing or
 * shutting down, so a bad update leaves the last good state in place. Each action then reruns
 * Select. Select checks screens in a fixed order: Connecting, Terms, Introduction, Settings, Main,
 * then Linking.
 */
namespace QuariMex.Client;

public sealed class AppNavigation
{
    private readonly IOnboardingProgress progress;
    private OnboardingStep step;
    private bool introduction;
    private bool settings;
    /// <summary>
    /// Once true, this never resets. hasLiveState reflects only the most recent Update.
    /// </summary>
    private bool hasState;
    private bool hasLiveState;
    private AppState state = new(false, null, null, null, null, null, false);

    public AppNavigation(IOnboardingProgress? progress = null)
    {
        this.progress = progress ?? new MemoryOnboardingProgress(OnboardingStep.Terms);
        step = this.progress.Read();
        // A step stored as Introduction resumes on the introduction screen after a restart.
        introduction = step == OnboardingStep.Introduction;
    }

    public AppScreen Screen { get; private set; }

    public bool CanOpenSettings => hasState
        && step == OnboardingStep.Complete
        && !introduction
        && HasConsent(state);

    private static bool HasConsent(AppState value) =>
        value.Service is { ConsentGranted: true } service && service.Consent.Confirms(LegalDocuments.Revision);

    public void Update(AppState value)
    {
        // The pattern also requires Service to be non-null.
        hasLiveState = value is
        {
            Connected: true,
            Service: { Initializing: false, HasError: false, ShuttingDown: false }
        };
        if (hasLiveState)
        {
            state = value;
            hasState = true;
        }
        Select();
    }

    public void ShowIntroduction()
    {
        introduction = true;
        settings = false;
        step = OnboardingStep.Introduction;
        progress.Write(step);
        // This sets Screen directly instead of calling Select, so the introduction shows even
        // before any usable state has arrived.
        Screen = AppScreen.Introduction;
    }

    public void Continue()
    {
        // This only takes effect while the introduction is showing. It marks onboarding complete
        // and persists that step.
        if (Screen != AppScreen.Introduction) return;
        introduction = false;
        step = OnboardingStep.Complete;
        progress.Write(step);
        Select();
    }

    public void OpenSettings()
    {
        if (!CanOpenSettings) return;
        settings = true;
        Select();
    }

    public void Back()
    {
        settings = false;
        Select();
    }

    /// <summary>
    /// Linking needs the latest update to be live, and either Linked is false or Linked is unknown
    /// with an existing code allowed. For example, Linked null with ExistingCodeAllowed false falls
    /// through to Connecting.
    /// </summary>
    private void Select() => Screen = !hasState
        ? AppScreen.Connecting
        : !HasConsent(state) || step == OnboardingStep.Terms
            ? AppScreen.Terms
            : introduction
                ? AppScreen.Introduction
                : settings
                    ? AppScreen.Settings
                    : state.Linked is true
                        ? AppScreen.Main
                        : hasLiveState && (state.Linked is false || (state.Service?.LinkIssuance?.ExistingCodeAllowed ?? false))
                            ? AppScreen.Linking
                            : AppScreen.Connecting;
}
