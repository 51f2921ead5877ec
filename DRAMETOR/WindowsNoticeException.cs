namespace Drametor.Jp.Desktop;

/// <summary>Windows did not accept or keep a notice.</summary>
public sealed class WindowsNoticeException : Exception
{
    public WindowsNoticeException() : base("O Windows não aceitou o aviso.") { }
}
