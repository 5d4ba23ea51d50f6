namespace JalraVo.Services;
public sealed class VortexGuardService : IDisposable
{
    public VortexGuardService(LauncherApiClient api) { }
    public event Action<string, string>? ViolationOccurred;
    public void Dispose() { }
}
