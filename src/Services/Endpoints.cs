namespace NorviLia.Services;

/// <summary>
/// The service addresses under one service root, and the demo account credentials sent when the demo is chosen.
/// </summary>
public static class Endpoints
{
    /// <summary>
    /// The service root; the environment variable ALLETO_SERVICE points it elsewhere.
    /// </summary>
    public static readonly string Root = (System.Environment.GetEnvironmentVariable("ALLETO_SERVICE") ?? "https://media-service.example").TrimEnd('/');
    public static readonly string ApiBase = Root + "/api";
    public static readonly string DemoHost = Root + "/demo";
    public const string DemoUser = "demo";
    public const string DemoPass = "demo";
    public static readonly string ActivateUrl = Root + "/activate";
    /// <summary>
    /// Platform name reported to the service alongside requests.
    /// </summary>
    public const string Platform = "windows";
}
