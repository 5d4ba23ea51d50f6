namespace JalraVo.Services;

public sealed class LauncherConfig
{
    // VORTEX_HOST и VORTEX_HTTP_BASE направляют лаунчер на другой сервер (например, на стенд на этой машине).
    public static readonly string ApiHost = Environment.GetEnvironmentVariable("VORTEX_HOST") ?? "203.0.113.10";
    public const int ApiPort = 5348;
    /// <summary>
    /// The result always ends in exactly one slash, so "client/" and "gamelauncher/" append as
    /// subpaths.
    /// </summary>
    public static readonly string HttpBaseUrl = (Environment.GetEnvironmentVariable("VORTEX_HTTP_BASE") ?? "http://" + ApiHost).TrimEnd('/') + "/";
    public static readonly string GameBaseUrl = HttpBaseUrl + "client/";
    public static readonly string LauncherUpdateBaseUrl = HttpBaseUrl + "gamelauncher/";
    public const string GameExecutable = "Bin64Release/Game.exe";
}
