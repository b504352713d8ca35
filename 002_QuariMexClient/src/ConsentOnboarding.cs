/*
 * Tracks whether the Terms screen may offer Agree and asks the service, through the consent
 * client, to record agreement for the current legal revision. Update takes each service state
 * snapshot and re-derives Accepted from the service's own consent evidence. AgreeAsync sets a
 * pending flag, awaits the client, and then sets Accepted, the unavailable latch and the status
 * message from the reply. Every change raises PropertyChanged with a null name, so bound views
 * re-read all properties.
 */
using System.ComponentModel;
using System.IO;

namespace QuariMex.Client;

/// <summary>Pure trusted state for the GUI-owned Terms screen.</summary>
public sealed class ConsentOnboarding(IConsentClient client, bool requirePresentation = false) :
    INotifyPropertyChanged {
    private AppState state = new(false, null, null, null, null, null, false);
    private bool pending;
    private bool unavailable;
    private bool acknowledged;

    public event PropertyChangedEventHandler? PropertyChanged;
    public bool Accepted { get; private set; }
    public string Message { get; private set; } = "Read the Terms and Privacy Policy before agreeing.";
    public bool CheckedByUser {
        get;
        set { field = value; Notify(); }
    }
    /// <summary>
    /// Agree needs a ticked box, no request in flight, no unavailable reply, and a connected,
    /// healthy service. Once Accepted is true, Agree stays offered only when requirePresentation is
    /// set and this instance has not recorded agreement itself. For example, Accepted true,
    /// requirePresentation true and acknowledged false still allow Agree.
    /// </summary>
    public bool CanAgree => CheckedByUser && !pending && !unavailable &&
        (!Accepted || (requirePresentation && !acknowledged)) &&
        state.Connected && state.Service is { Initializing: false, ShuttingDown: false, HasError: false };

    public void Update(AppState value) {
        state = value;
        // Accepted is only recomputed from a connected, healthy snapshot; otherwise the previous
        // value is kept.
        if (value.Connected && value.Service is { Initializing: false, HasError: false,
                                                  ShuttingDown: false } service) {
            Accepted = service.ConsentGranted &&
                service.Consent.Confirms(LegalDocuments.Revision);
        }
        Notify();
    }

    public async Task AgreeAsync(CancellationToken cancellation = default) {
        if (!CanAgree) return;
        pending = true;
        Message = "Waiting for the service to record your agreement…";
        Notify();
        try {
            var result = await client.RecordConsentAsync(LegalDocuments.Revision, cancellation);
            Accepted = result.Outcome == ConsentOutcome.Accepted &&
                result.Evidence is { } evidence && evidence.Confirms(LegalDocuments.Revision);
            // Closes the requirePresentation path in CanAgree after this instance has recorded
            // agreement.
            acknowledged = Accepted;
            // Once this is set, CanAgree is false, so AgreeAsync returns early and nothing in this
            // instance clears it again.
            unavailable = result.Outcome == ConsentOutcome.ConsentUnavailable;
            Message = Accepted ? "Agreement recorded by the service." :
                result.Outcome switch {
                    ConsentOutcome.ServiceInitializing => "The service is still starting. Try Agree again when it is ready.",
                    ConsentOutcome.ConsentUnavailable => "The service could not record agreement. Restart the service before reopening the app and trying again.",
                    ConsentOutcome.CallerNotAllowed => "Agreement requires a signed-in Windows user. Contact support.",
                    ConsentOutcome.NotAccepted => "Agreement was not recorded. You can try again.",
                    _ => "Agreement was not confirmed. Check the service before trying again."
                };
        } catch (Exception exception) when (exception is IOException or OperationCanceledException) {
            // Accepted, acknowledged and unavailable keep their earlier values, because the
            // request may still complete in the service.
            Message = "Agreement was not confirmed. It may still finish in the service.";
        } finally {
            // Clearing pending in finally re-enables Agree even when an exception propagates.
            pending = false; Notify();
        }
    }

    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
