using System.Globalization;
using System.Text.Json;

namespace ObvaVia.Services;

// One language the launcher ships. DisplayName is always shown in its own
// language, so a player can find their own regardless of the current one.
internal sealed record LanguageOption(string Code, string DisplayName);

// Language table, embedded as loc.{code}.json. English is the
// fallback the app runs on and what any missing key falls back to.
internal static class Loc
{
    public const string Default = "en";

    private static bool _loaded;
    // A caller-supplied table (tests, or anything else that calls
    // SetLanguage with one) must win even if the language happens to match.
    private static bool _overridden;

    // Raised after the language changes, so visible strings can be rebuilt.
    public static event Action? LanguageChanged;

    public static string Language { get; private set; } = Default;

    public static readonly IReadOnlyList<LanguageOption> Languages =
    [
        new("en", "English"),
        new("fil", "Filipino"),
    ];

    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Cache = new();

    private static IReadOnlyDictionary<string, string> _table = new Dictionary<string, string>();
    private static IReadOnlyDictionary<string, string> _english = new Dictionary<string, string>();

    static Loc() => SetLanguage(Default);

    public static void SetLanguage(string code, IReadOnlyDictionary<string, string>? table = null)
    {
        // An unknown code silently becomes English.
        code = Languages.Any(l => l.Code == code) ? code : Default;
        // Same language, same loaded file: nothing would change, so skip
        // rebuilding every visible model.
        // A caller-supplied table still goes through: the caller may differ.
        if (_loaded && !_overridden && table == null && code == Language) return;
        // English is loaded every time so Get can fall back to it for keys the chosen table lacks.
        _english = Table(Default);
        _table = table ?? Table(code);
        Language = code;
        _loaded = true;
        // Remembered so a later plain call for the same language reloads the shipped file instead
        // of keeping the supplied table.
        _overridden = table != null;
        LanguageChanged?.Invoke();
    }

    public static string Get(string key)
        => _table.TryGetValue(key, out var v) ? v
            : _english.TryGetValue(key, out var e) ? e : key;

    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, Get(key), args);

    public static string Action(string name) => Get("Action_" + name);

    // The display name for a code, falling back to the default's.
    public static string DisplayNameFor(string code)
        => Languages.FirstOrDefault(l => l.Code == code)?.DisplayName
            ?? Languages[0].DisplayName;

    public static string? CodeFor(string displayName)
        => Languages.FirstOrDefault(l => l.DisplayName == displayName)?.Code;

    public static IReadOnlyDictionary<string, string> Table(string code)
    {
        // The lock makes concurrent first loads of a language share one parsed table.
        lock (Cache)
        {
            if (Cache.TryGetValue(code, out var c)) return c;
            // These JSON files ship as embedded resources.
            var result = new Dictionary<string, string>();
            using var s = typeof(Loc).Assembly.GetManifestResourceStream($"loc.{code}.json");
            // A missing resource caches an empty table, so every key falls back to English without
            // retrying the load.
            if (s != null)
                result = JsonSerializer.Deserialize<Dictionary<string, string>>(s)
                         ?? new Dictionary<string, string>();
            Cache[code] = result;
            return result;
        }
    }
}
