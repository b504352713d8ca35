/*
 * Exception for a command the service refused, keeping the service's code; ConsentFailure maps
 * three codes onto consent outcomes and returns null for any other code.
 */
namespace QuariMex.Client;

/// <summary>Application-level pipe failure carrying the sanitized service code.</summary>
public sealed class ServiceCommandException(string code) : Exception("The service refused the command.") {
    public string Code { get; } = code;
    public ConsentOutcome? ConsentFailure => Code switch {
        "not_ready" => ConsentOutcome.ServiceInitializing,
        "consent_unavailable" => ConsentOutcome.ConsentUnavailable,
        "caller_not_allowed" => ConsentOutcome.CallerNotAllowed,
        _ => null
    };
}
