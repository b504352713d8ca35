/*
 * Declares enums for the kinds of consent evidence found and the outcomes of a consent request.
 */
using System.Text.Json;

namespace QuariMex.Client;

public enum ConsentEvidenceKind { Missing, None, Unknown, Accepted }
public enum ConsentOutcome { Accepted, NotAccepted, ServiceUnavailable, ServiceInitializing, ConsentUnavailable, CallerNotAllowed, Rejected, Unconfirmed, Busy }
