namespace Drametor.Jp.Desktop;

/// <summary>The session changed while a request was under way; its answer is discarded.</summary>
public sealed class SessionChangedException : Exception
{
    public SessionChangedException() : base("A sessão mudou durante a consulta.") { }
}
