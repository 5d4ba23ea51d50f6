namespace JalraVo.Services;

public sealed class LauncherConfig
{
    public const string ApiHost = "203.0.113.10";
    public const int ApiPort = 5348;
    public const string GameBaseUrl = "http://203.0.113.10/client/";
    public const string LauncherUpdateBaseUrl = "http://203.0.113.10/gamelauncher/";
    public const string GameExecutable = "Bin64Release/Game.exe";
}
