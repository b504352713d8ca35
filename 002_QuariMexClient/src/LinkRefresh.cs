namespace QuariMex.Client;

/// <summary>One displayed upstream code plus its ambiguity outcome.</summary>
public sealed record LinkRefresh(LinkCode Code, long Revision, string Warning) {
    internal PipeConnection Connection { get; init; }
    /// <summary>
    /// Keeps the code and connection out of the generated record text.
    /// </summary>
    public override string ToString() => "LinkRefresh"; }
