namespace Drametor.Jp.Desktop;

public static class Endpoints
{
    public const string Api = "https://drametor.example/drametor/desktop/";
    public const string Panel = "https://drametor.example/drametor/";
}
