using ObvaVia.Core;
using ObvaVia.Stubs;
using ObvaVia.ViewModels;

namespace ObvaVia.Tests;

/// <summary>
/// A launcher as the window joins it: an exe folder whose patcher.settings.json points at the sample
/// bucket served on 127.0.0.1, launcher.ini naming an empty game folder, the engine and its view model.
/// </summary>
internal sealed class Launcher : IDisposable
{
    public readonly string Bucket;
    public readonly string ExeDir;
    public readonly string ExePath;
    public readonly string GameDir;
    public readonly LauncherViewModel Vm = new();
    public readonly LauncherEngine Engine;
    public readonly List<string> Started = [];
    public readonly List<Stage> Stages = [];
    public StaticServer Server;

    public Launcher()
    {
        var root = Directory.CreateTempSubdirectory("zalrono-").FullName;
        (Bucket, ExeDir, GameDir) = (Path.Combine(root, "bucket"), Path.Combine(root, "exe"), Path.Combine(root, "game"));
        SampleBucket.Build(Bucket);
        Server = new StaticServer(Bucket);
        Directory.CreateDirectory(ExeDir);
        File.WriteAllText(Path.Combine(ExeDir, PatcherSettings.FileName), SampleBucket.SettingsJson(Server.Url));
        var ini = LauncherIni.Load(ExeDir);
        ini.GameDir = GameDir;
        ini.Save(ExeDir);
        ExePath = Path.Combine(ExeDir, SampleBucket.LauncherExe);
        File.WriteAllText(ExePath, "old build");
        var ctx = new LaunchContext(ExePath, ExeDir, PatcherSettings.Load(ExeDir), ini, null, () => { });
        Engine = new LauncherEngine(ctx, Vm, Started.Add, _ => TimeSpan.Zero);
        Vm.PropertyChanged += (_, e) => { if (e.PropertyName is null) lock (Stages) Stages.Add(Vm.Current.Stage); };
    }

    public string Game(string path) => Path.Combine(GameDir, path);

    public string Served(string path) => Path.Combine(Bucket, path);

    /// <summary>Check, then press the primary button, as a player at a new machine would.</summary>
    public async Task InstallAsync()
    {
        await Engine.CheckAsync();
        await Engine.RunAsync(Vm.PrimaryAction);
    }

    public void Dispose()
    {
        Server.Dispose();
        Directory.Delete(Path.GetDirectoryName(Bucket)!, recursive: true);
    }
}
