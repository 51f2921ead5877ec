namespace Drametor.Jp.Desktop;

/// <summary>The body of a refused management request: <c>{"error": "..."}</c>.</summary>
public sealed record ApiError(string Error);
