using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ObvaVia.Core;

/// <summary>Turns a CHANGELOG.md into <see cref="Notice"/>s: the newest release's "###" sections, or else each
/// "##" release, become cards (at most <see cref="MaxCards"/>) whose body is the bullet summary.</summary>
internal static partial class ChangelogNews
{
    public const int MaxCards = 8;
    public const int MaxBody = 220;
    private const string Accent = "#e3262f";

    private sealed record Section(string Title, string? Parent, List<string> Bullets);

    public static List<Notice> Parse(string markdown, string pageUrl)
    {
        List<(string Heading, List<string> TopBullets, List<Section> Children)> releases = [];
        Section? current = null;
        foreach (string raw in markdown.Replace("\r", "").Split('\n'))
        {
            string line = raw.TrimEnd();
            // A new release ends the current section, so the bullets that follow belong to the
            // release itself.
            if (line.StartsWith("## "))
            { releases.Add((line[3..].Trim(), [], [])); current = null; }
            else if (line.StartsWith("### ") && releases.Count > 0)
            {
                current = new Section(line[4..].Trim(), releases[^1].Heading, []);
                releases[^1].Children.Add(current);
            }
            else if (line.StartsWith("#### "))
            { current = new Section("", null, []); }
            else if ((line.StartsWith("- ") || line.StartsWith("* ")) && releases.Count > 0)
                (current?.Bullets ?? releases[^1].TopBullets).Add(Plain(line[2..]));
        }
        // The newest release's sections when it has them, else one card per release from its own bullets.
        IEnumerable<Section> sections = releases.Count > 0 && releases[0].TopBullets.Count == 0 &&
            releases[0].Children.Any(c => c.Bullets.Count > 0)
            ? releases[0].Children
            : releases.Select(r => new Section(r.Heading, null, r.TopBullets));
        // Untitled or bullet-less sections produce no card.
        return sections.Where(s => s.Title.Length > 0 && s.Bullets.Count > 0)
            .Take(MaxCards).Select(s => ToNotice(s, pageUrl)).ToList();
    }

    private static Notice ToNotice(Section s, string pageUrl)
    {
        string title = s.Title;
        string head = title; // the Keep-a-Changelog date prefix
        // Splits only on a spaced em dash, as in "Jan 5, 2025 — Title".
        int sep = title.IndexOf(" — ", StringComparison.Ordinal);
        if (sep > 0) head = title[..sep];
        bool dated = DateTime.TryParseExact(head, ["MMM d, yyyy", "MMMM d, yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date);
        // The title keeps the date when there is no dash or when the head does not parse as a
        // date.
        if (dated && sep > 0) title = title[(sep + 3)..].Trim(); // dates live in the card's `date` label

        NoticeText text = new(s.Parent?.ToUpperInvariant() ?? "PATCH NOTES", title,
            Cut(string.Join(" • ", s.Bullets)));
        // The id uses Parent plus Title, so identical "###" names under different releases stay
        // distinct.
        return new Notice($"changelog-{Slug((s.Parent is null ? "" : s.Parent + "-") + s.Title)}", "update",
            dated ? date.ToString("yyyy-MM-dd") : "",
            new Dictionary<string, NoticeText> { ["en"] = text }, new NoticeAppearance(Accent), $"{pageUrl}#{Slug(s.Title)}");
    }

    /// <summary>Heading-anchor style: lowercase, spaces→hyphens, punctuation dropped.</summary>
    public static string Slug(string text)
    {
        StringBuilder sb = new();
        foreach (char c in text.ToLowerInvariant())
            if (char.IsLetterOrDigit(c) || c is '-' or '_') sb.Append(c);
            else if (char.IsWhiteSpace(c)) sb.Append(' ');
        // Underscores become hyphens only after whitespace runs are collapsed, so "a_b" becomes
        // "a-b".
        return WhitespaceRun().Replace(sb.ToString().Trim(), "-").Replace('_', '-');
    }

    /// <summary>Markdown → renderer-safe plain text: drop link URLs (keep link text), then any tags
    /// (&lt;small&gt; git-hashes), then backticks/bold markers.</summary>
    private static string Plain(string text)
    {
        text = LinkMarkup().Replace(text, "$1");
        // Must run before AnyTag; otherwise the tags would be stripped and the hash text left
        // behind.
        text = SmallTag().Replace(text, "");  // paired tags: drop whole contents, e.g. "<small>a-1b</small>" (git hash)
        text = AnyTag().Replace(text, "");    // any remaining single tag
        return WhitespaceRun().Replace(text.Replace("**", "").Replace("`", ""), " ").Trim();
    }

    private static string Cut(string text)
    {
        if (text.Length <= MaxBody) return text;
        // Leaves one character of room for the ellipsis, so the result never exceeds MaxBody.
        string head = text[..(MaxBody - 1)];
        int space = head.LastIndexOf(' ');
        // With no space to break at, the text is cut mid-word instead.
        return (space > 0 ? head[..space] : head).TrimEnd(' ', '•', '.', ',', ';', ':') + "…";
    }

    [GeneratedRegex(@"\[([^\]]+)\]\([^)]*\)")] private static partial Regex LinkMarkup();
    [GeneratedRegex(@"<[^>]+>[^<]*</[^>]+>")] private static partial Regex SmallTag();
    [GeneratedRegex(@"<[^>]+>")] private static partial Regex AnyTag();
    [GeneratedRegex(@"\s+")] private static partial Regex WhitespaceRun();
}
