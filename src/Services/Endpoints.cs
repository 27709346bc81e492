namespace NorviLia.Services;

/// <summary>
/// Fixed service addresses and the demo account credentials sent when the demo is chosen.
/// </summary>
public static class Endpoints
{
    public const string ApiBase = "https://media-service.example/api";
    public const string DemoHost = "https://media-service.example/demo";
    public const string DemoUser = "demo";
    public const string DemoPass = "demo";
    public const string ActivateUrl = "https://media-service.example/activate";
    /// <summary>
    /// Platform name reported to the service alongside requests.
    /// </summary>
    public const string Platform = "windows";
}
