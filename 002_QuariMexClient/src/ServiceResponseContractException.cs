namespace QuariMex.Client;

/// <summary>A reply line that breaks the pipe's contract: not a JSON object, a later id, or success
/// without data.</summary>
internal sealed class ServiceResponseContractException() : IOException("The service reply broke the pipe contract.");
