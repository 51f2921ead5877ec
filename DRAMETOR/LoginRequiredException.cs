namespace Drametor.Jp.Desktop;

/// <summary>The service no longer accepts this session's token (HTTP 401): sign in again.</summary>
public sealed class LoginRequiredException : Exception
{
    public LoginRequiredException() : base("Entre novamente no DRAMETOR.") { }
}
