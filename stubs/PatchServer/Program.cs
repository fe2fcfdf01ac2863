// Stand-in for the game's patch server, not the real server: builds the sample bucket and serves it.
using ObvaVia.Stubs;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/PatchServer -- PORT FOLDER");
    return 2;
}
SampleBucket.Build(args[1]);
using var server = new StaticServer(args[1], port);
Console.WriteLine($"Serving {Path.GetFullPath(args[1])} at {server.Url}; stop with Ctrl+C.");
Console.WriteLine("patcher.settings.json beside the launcher:");
Console.WriteLine(SampleBucket.SettingsJson(server.Url));
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
