namespace Drametor.Jp.Desktop;

public static class Endpoints
{
    // DRAMETOR_SERVICE (for example http://127.0.0.1:5080/) replaces the service's base address.
    private static readonly string Service = Environment.GetEnvironmentVariable("DRAMETOR_SERVICE") ?? "https://drametor.example/";
    public static readonly string Api = Service + "drametor/desktop/";
    public static readonly string Panel = Service + "drametor/";
}
