namespace QuariMex.Client;

/// <summary>Local operation used by terms onboarding.</summary>
public interface IConsentClient
{
    /// <summary>Requests local consent; implementations revalidate the service identity immediately before sending.</summary>
    Task<ConsentResult> RecordConsentAsync(string termsRevision, CancellationToken cancellation = default);
}
