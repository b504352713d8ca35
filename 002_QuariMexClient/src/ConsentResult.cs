/*
 * Carries a consent outcome with optional evidence, reconciliation and status details.
 */
namespace QuariMex.Client;

public sealed record ConsentResult(
    ConsentOutcome Outcome,
    ConsentEvidence? Evidence = null,
    bool Reconciled = false,
    string? VerifiedReconProtocolError = null,
    string? ResultStatus = null,
    bool RequestConsumed = false);
