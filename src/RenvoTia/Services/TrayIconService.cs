namespace JalraVo.Services;
public sealed class TrayIconService : IDisposable
{
    public TrayIconService(System.Windows.Window w) { }
    public event Action? TrayClicked;
    public void Show(string m) { }
    public void Hide() { }
    public void Dispose() { }
}
