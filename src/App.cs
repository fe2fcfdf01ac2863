using System.IO;
using System.Threading;
using System.Windows;
using ObvaVia.Core;
using ObvaVia.UI;
using ObvaVia.ViewModels;

namespace ObvaVia;

/// <summary>Bootstrap: parse args, check for an already running copy, load settings, create the UI.</summary>
public partial class App : Application
{
    private Mutex? _instance;
    private static int _crashReported;

    /// <summary>Demo-only: dump a rendered frame to this path after startup, then exit.</summary>
    internal static string? ShotPath { get; private set; }

    /// <summary>Which view to dump.</summary>
    internal static int ShotPage { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Catches failures outside the startup try block; ReportCrash deduplicates when both paths
        // see the same error.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => ReportCrash(args.ExceptionObject as Exception);
        try
        {
            Start(e);
        }
        catch (Exception ex)
        {
            ReportCrash(ex);
            Shutdown(1);
        }
    }

    private void Start(StartupEventArgs e)
    {
        var exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ZalroNo Launcher.exe");
        var exeDir = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory;

        // Demo mode: no game folder needed.
        var demo = Demo.TryParse(e.Args);
        var shot = Array.IndexOf(e.Args, "--shot");
        // The shot path is honoured only in demo mode and only when a value follows the flag; a
        // trailing "--shot" leaves it null.
        ShotPath = demo is not null && shot >= 0 && shot + 1 < e.Args.Length ? Path.GetFullPath(e.Args[shot + 1]) : null;
        var page = Array.IndexOf(e.Args, "--page");
        // A missing or non-numeric page value falls back to view 0.
        ShotPage = page >= 0 && page + 1 < e.Args.Length && int.TryParse(e.Args[page + 1], out var shotPage) ? shotPage : 0;

        // Demo runs skip update cleanup and the single-instance check, so several demo copies can
        // run beside a real one.
        if (demo is null)
        {
            // Remove a previous update's swap file, then claim the single instance.
            LauncherUpdate.CleanupOld(exePath);
            _instance = SingleInstance.TryAcquire(exeDir);
            if (_instance is null)
            {
                // A second copy brings the existing window forward and exits without loading
                // settings.
                SingleInstance.FocusExisting(exeDir);
                Shutdown();
                return;
            }
        }

        PatcherSettings settings;
        LauncherIni iniConfig;
        try
        {
            EnsureSettingsFile(exeDir);
            settings = PatcherSettings.Load(exeDir);
            iniConfig = LauncherIni.Load(exeDir);
        }
        catch (Exception ex)
        {
            Fail(ex);
            return;
        }

        // The context receives the release callback so the lock can be dropped before the process
        // exits.
        var ctx = new LaunchContext(exePath, exeDir, settings, iniConfig, demo, ReleaseInstanceLock);
        Services.Loc.SetLanguage(iniConfig.Language);
        var window = new MainWindow(ctx);
        MainWindow = window;
        DispatcherUnhandledException += (_, args) =>
        {
            if (ShotPath is not null)
            {
                File.WriteAllText(ShotPath + ".err.txt", args.Exception.ToString());
                // Exit code 3 marks a failed preview dump, separate from the exit code 1 used for
                // startup failures.
                Shutdown(3); // preview dump failed — exit on the first error
                args.Handled = true;
            }
            else
            {
                window.ShowUnhandled(args.Exception);
                // Marking the exception handled keeps the running launcher alive after showing the
                // error.
                args.Handled = true;
            }
        };
        if (ShotPath is not null)
        {
            // Dump into a window that never appears on the real screen.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Places the window far off-screen so the preview frame can be rendered without
            // showing it; combined with no activation and no taskbar entry, the player never sees
            // it.
            window.Left = window.Top = -32000;
            window.ShowActivated = false;
            window.ShowInTaskbar = false;
        }
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ReleaseInstanceLock();
        base.OnExit(e);
    }

    private void ReleaseInstanceLock()
    {
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // that is ignored so disposal still happens.
        try { _instance?.ReleaseMutex(); }
        catch (ApplicationException) { }
        _instance?.Dispose();
        // Clearing the field makes a second call a no-op, since both the launch context callback
        // and OnExit can release the lock.
        _instance = null;
    }

    /// <summary>First run for a copied exe: drop the embedded settings next to it.</summary>
    private static void EnsureSettingsFile(string exeDir)
    {
        var path = Path.Combine(exeDir, "patcher.settings.json");
        // An existing settings file is never overwritten, so the player's edits survive restarts.
        if (File.Exists(path)) return;
        using var embedded = typeof(App).Assembly.GetManifestResourceStream("patcher.settings.json")
            ?? throw new InvalidOperationException("patcher.settings.json missing from the exe");
        using var target = File.Create(path);
        embedded.CopyTo(target);
    }

    /// <summary>Persist the failure where it can be read back: a WinExe has no console, so on
    /// double-click a crash otherwise vanishes without a trace. Best-effort throughout — a logging
    /// failure must never be the thing that eats the original error message.</summary>
    internal static void ReportCrash(Exception? ex)
    {
        // One report per failure: the startup try/catch and the AppDomain handler can both see it.
        if (Interlocked.Exchange(ref _crashReported, 1) != 0) return;

        var text = ex?.ToString() ?? "unknown error";
        var logPath = string.Empty;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaVia");
            Directory.CreateDirectory(dir);
            logPath = Path.Combine(dir, "crash.log");
            File.AppendAllText(logPath,
                $"[{DateTime.Now:O}] v{typeof(App).Assembly.GetName().Version} {Environment.OSVersion} {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} exe={Environment.ProcessPath}\n{text}\n\n");
        }
        catch (Exception)
        {
            // An empty path tells the message box to leave out the log-file hint when writing the
            // log failed.
            logPath = string.Empty;
        }
        try
        {
            MessageBox.Show(
                "ZalroNo Launcher could not start:\n\n" + (ex?.Message ?? text)
                + "\n\nTry: move the ZalroNo folder to C:\\Games or D:\\ (not Program Files), add it to your antivirus exclusions, then run the launcher again."
                + (logPath.Length > 0 ? "\n\nSend this file to us on Discord:\n" + logPath : string.Empty),
                "ZalroNo Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception) { }
    }

    private void Fail(Exception ex)
    {
        MessageBox.Show(Services.Loc.Get("Unknown_Error") + ":\n\n" + ex.Message, "ZalroNo Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(1);
    }
}
