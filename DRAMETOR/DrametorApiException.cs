namespace Drametor.Jp.Desktop;

/// <summary>A refusal of the service whose message is shown to the user as it is.</summary>
public sealed class DrametorApiException(string message) : Exception(message);
