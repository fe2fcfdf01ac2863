using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvaVia.Core;

/// <summary>
/// One change-log entry rendered as a card on the News page. Text is localised as a dict
/// keyed by language code with an "en" fallback.
/// </summary>
internal sealed record Notice(
    string Id,
    string Kind,
    string Date,
    Dictionary<string, NoticeText> Text,
    NoticeAppearance Appearance,
    [property: JsonPropertyName("link_url")] string? LinkUrl = null)
{
    /// <summary>The entry in the reader's language, else English, else anything present.</summary>
    public NoticeText TextFor(string lang) =>
        Text.TryGetValue(lang, out var t) ? t
        : Text.TryGetValue("en", out var en) ? en
        : Text.Values.FirstOrDefault() ?? new NoticeText("", "", "");
}

/// <summary>
/// Scheduled downtime. Play is blocked while the window is open, and the time left until it
/// closes can be shown. Times are compared in UTC.
/// </summary>
internal sealed record MaintenanceWindow(
    [property: JsonPropertyName("start_utc")] DateTime StartUtc,
    [property: JsonPropertyName("end_utc")] DateTime EndUtc);

/// <summary>
/// A rotating image in the news-panel carousel. LinkUrl is where a click goes.
/// </summary>
internal sealed record Banner(
    string Id,
    [property: JsonPropertyName("image_url")] string ImageUrl,
    int Order,
    [property: JsonPropertyName("link_url")] string LinkUrl);

/// <summary>
/// A labelled website URL: both the address and the text shown for it come from the feed.
/// </summary>
internal sealed record WebsiteLink(string Url, string Label);

/// <summary>
/// The whole links block of the feed.
/// </summary>
internal sealed record NoticeLinks(
    string Register,
    WebsiteLink Website,
    string Discord,
    string Facebook,
    string Youtube);

/// <summary>
/// The news catalogue read from notices.json: change-log notices, banners, links and the
/// maintenance window. A copy is baked into the exe as an embedded resource.
/// </summary>
internal sealed class Notices
{
    /// <summary>The schema marker notices.json ships.</summary>
    public const string Schema = "zalrono-launcher-notices";

    /// <summary>
    /// Order is the display order; WithChangelog relies on it to put fresh entries first.
    /// </summary>
    public IReadOnlyList<Notice> Items { get; private init; } = Array.Empty<Notice>();

    /// <summary>
    /// The rotating banner strip's source — its own list in the document, sorted by Order.
    /// </summary>
    public IReadOnlyList<Banner> Banners { get; private init; } = Array.Empty<Banner>();

    /// <summary>The maintenance window, or null = none.</summary>
    public MaintenanceWindow? Maintenance { get; private init; }

    /// <summary>The outbound-link block, or null when the document carries none.</summary>
    public NoticeLinks? Links { get; private init; }

    /// <summary>
    /// Parse a notices.json document. Unknown fields are ignored so the host can grow the
    /// shape without breaking an older build.
    /// </summary>
    public static Notices Parse(string json)
    {
        // A document that is the literal "null" deserialises to null and is reported as empty
        // instead of surfacing later as a null reference.
        var dto = JsonSerializer.Deserialize<Dto>(json, PatcherSettings.JsonOptions)
                  ?? throw new InvalidDataException("notices.json is empty.");
        // The comparison is ordinal and exact; a document without a schema field fails here as
        // well, which keeps an unrelated JSON file from loading as an empty catalogue.
        if (dto.Schema != Schema)
            throw new InvalidDataException(
                $"notices.json schema is '{dto.Schema}', expected '{Schema}'.");
        // Banners are re-sorted here so callers can rely on Order; a missing list or notice array
        // becomes empty rather than null, so readers never need a null check.
        return new Notices
        {
            Items = dto.Notices ?? new List<Notice>(),
            Banners = (dto.Banners ?? new List<Banner>()).OrderBy(b => b.Order).ToList(),
            Maintenance = dto.Maintenance,
            Links = dto.Links,
        };
    }

    // The fallback catalogue, embedded in the exe so the launcher ships populated.
    private const string BakedResource = "baked-notices.json";

    /// <summary>
    /// The text of the notices document embedded in the exe.
    /// </summary>
    public static string BakedJson()
    {
        // The resource lives in the assembly that defines Notices, not necessarily the entry
        // assembly.
        var asm = typeof(Notices).Assembly;
        // The lookup is by exact manifest name, so the embedded resource must be registered under
        // "baked-notices.json" with no namespace prefix.
        using var stream = asm.GetManifestResourceStream(BakedResource)
            ?? throw new InvalidOperationException("baked notices missing from the exe"); // build broke, not the user
        // StreamReader detects a byte-order mark and otherwise reads UTF-8, so the embedded file
        // should be UTF-8.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Throws if the embedded copy fails to parse or carries the wrong schema, just as a downloaded
    /// document would.
    /// </summary>
    public static Notices LoadBaked() => Parse(BakedJson());

    /// <summary>
    /// Put a change-log ahead of the current items: the <c>changelog-*</c> notices already
    /// held are replaced by <paramref name="changelog"/>, while banners, links and maintenance
    /// are kept. An empty <paramref name="changelog"/> leaves this catalogue untouched.
    /// </summary>
    public Notices WithChangelog(IReadOnlyList<Notice> changelog) =>
        changelog.Count == 0
            ? this
            : new Notices
            {
                Items = changelog.Concat(Items.Where(n => !n.Id.StartsWith("changelog-", StringComparison.Ordinal))).ToList(),
                Banners = Banners, Maintenance = Maintenance, Links = Links,
            };

    /// <summary>True while the clock sits inside a scheduled window (gates Play).</summary>
    public bool InMaintenance(DateTime utcNow) =>
        Maintenance is { } m && utcNow >= Utc(m.StartUtc) && utcNow < Utc(m.EndUtc);

    /// <summary>How long until the window closes, or null outside one.</summary>
    public TimeSpan? MaintenanceLeft(DateTime utcNow) =>
        InMaintenance(utcNow) ? Utc(Maintenance!.EndUtc) - utcNow : null;

    /// <summary>The feed's times are UTC, so one without a marker or offset is taken as UTC, not local.</summary>
    private static DateTime Utc(DateTime time) =>
        time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time.ToUniversalTime();

    /// <summary>The wire DTO — kept off the domain type so Notices stays a clean record set.</summary>
    private sealed record Dto(
        string Schema, int Version,
        List<Notice>? Notices,
        MaintenanceWindow? Maintenance,
        List<Banner>? Banners,
        NoticeLinks? Links);
}
