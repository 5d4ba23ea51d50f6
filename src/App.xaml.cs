using System.Reflection;
using System.Threading;
using System.Windows;
using JalraVo.Services;

namespace JalraVo;

/// <summary>
/// Старт лаунчера: один экземпляр, ссылки vortex:// (из браузера или игры) открываются во внутриигровом окне.
/// </summary>
public partial class App : Application
{
    private Mutex? _singleInstance;

    protected override void OnStartup(StartupEventArgs e)
    {
        var url = e.Args.FirstOrDefault(a => a.StartsWith("vortex://", StringComparison.OrdinalIgnoreCase));
        // The mutex is created already owned, and firstInstance is false when another launcher
        // holds the name. The field keeps it alive until OnExit disposes it.
        _singleInstance = new Mutex(true, "VortexLauncher_SingleInstance", out var firstInstance);
        if (!firstInstance)
        {
            // Лаунчер уже запущен: передаём ему ссылку и выходим.
            if (url is not null)
                IpcService.SendMessage(url);
            Shutdown();
            return;
        }

        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) => ReportCrash("dispatcher", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) ReportCrash("appdomain", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ReportCrash("task", args.Exception);
            args.SetObserved();
        };

        ProtocolRegistrationService.Register();
        // The handler is attached before the server starts, so a link sent early by a second
        // instance still finds a listener.
        IpcService.MessageReceived += InGameWebOverlayWindow.ShowOverlay;
        IpcService.StartServer();

        MainWindow = new MainWindow();
        MainWindow.Show();
        if (url is not null)
            InGameWebOverlayWindow.ShowOverlay(url);
    }

    private static void ReportCrash(string source, Exception ex)
    {
        // This runs inside exception handlers, so every failure here is swallowed, and the report
        // gets at most 6 seconds.
        try
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            string? token = null;
            try { token = SessionStore.Load(); } catch { }
            // Вне UI-потока: отчёт не должен ждать занятый диспетчер.
            Task.Run(() => new LauncherApiClient().CrashReportAsync(source, version, ex.GetType().FullName ?? "Exception", ex.Message, ex.ToString(), HwidProvider.Get(), token))
                .Wait(TimeSpan.FromSeconds(6));
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
