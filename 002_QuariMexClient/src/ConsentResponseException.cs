namespace QuariMex.Client;

/// <summary>A record_consent refusal that maps to a consent outcome.</summary>
internal sealed class ConsentResponseException(ConsentOutcome outcome, ConsentEvidence? evidence) :
    Exception("The service refused to record consent.") {
    public ConsentOutcome Outcome { get; } = outcome;
    public ConsentEvidence? Evidence { get; } = evidence;
    /// <summary>
    /// True when the refusal carried the service's consent evidence.
    /// </summary>
    public bool ResultRespondedWhenServiceUnavailable => Evidence is not null;
}
