namespace ObvaVia.Core;

/// <summary>
/// The bucket layout the patcher publishes to: launcher.json and notices.json live in /launcher/
/// under the bucket root. Derived from whatever the settings configure, so a bucket move never
/// needs an app change.
/// </summary>
internal sealed record Endpoints(string Root, string LauncherJson, string NoticesJson)
{
    private const string LauncherFolder = "launcher/";

    public static Endpoints From(string launcherUrl, string noticesUrl)
    {
        var i = launcherUrl.LastIndexOf(LauncherFolder, StringComparison.OrdinalIgnoreCase);
        var root = i > 0 ? launcherUrl[..i] : launcherUrl[..(launcherUrl.LastIndexOf('/') + 1)];
        var json = launcherUrl[root.Length..];
        // A notices URL outside the root, or equal to it, falls back to the default relative path.
        var notices = noticesUrl.StartsWith(root, StringComparison.OrdinalIgnoreCase) && noticesUrl.Length > root.Length
            ? noticesUrl[root.Length..]
            : "launcher/notices.json";
        return new(root, json, notices);
    }

    public static Endpoints From(PatcherSettings s) => From(s.LauncherUrl, s.NoticesUrl);
}
