/*
 * Parsing tests for the news feed. ChangelogNews turns a markdown changelog into notice cards.
 * Notices reads the JSON feed, checks its schema, orders banners, evaluates the maintenance window
 * and merges changelog cards ahead of the other notices.
 */
using ObvaVia.Core;
using Xunit;

namespace ObvaVia.Tests;

public class NewsTests
{
    private const string Page = "https://example.invalid/CHANGELOG.md";

    [Fact]
    public void ChangelogCardsComeFromTheNewestSectionsOrElseOnePerRelease()
    {
        // When the newest release has "###" sections, each non-empty one becomes a card and older
        // releases are ignored. The release heading becomes an upper-cased tag, bold, links, code
        // and HTML tags are stripped from the body, and the id and link anchor are slugs of the
        // headings.
        var sections = ChangelogNews.Parse("## Jan 5, 2026 — Big Update\n### New Maps\n- A **new** [field](http://x) <small>ab12</small> `map`\n### Empty\n## Dec 1, 2025\n- old", Page);
        var card = Assert.Single(sections);
        Assert.Equal("JAN 5, 2026 — BIG UPDATE", card.TextFor("en").Tag);
        Assert.Equal("New Maps", card.TextFor("en").Title);
        Assert.Equal("A new field map", card.TextFor("en").Body);
        Assert.Equal("changelog-jan-5-2026-big-update-new-maps", card.Id);
        Assert.Equal(Page + "#new-maps", card.LinkUrl);

        // Without sections, each release gives one card: the title drops the date, the date
        // becomes ISO or stays empty, and a long body is cut at a word boundary with an ellipsis,
        // keeping the 100 x's and dropping the 200-character word.
        var releases = ChangelogNews.Parse($"## Jan 5, 2026 — Big Update\n- {new string('x', 100)} {new string('y', 200)}\n## Later notes\n- one", Page);
        Assert.Equal(["Big Update", "Later notes"], releases.Select(n => n.TextFor("fil").Title));
        Assert.Equal(["2026-01-05", ""], releases.Select(n => n.Date));
        Assert.Equal(new string('x', 100) + "…", releases[0].TextFor("en").Body);
        Assert.Equal(Page + "#jan-5-2026-big-update", releases[0].LinkUrl);
    }

    [Fact]
    public void NoticesCheckTheSchemaSortBannersAndKeepTheMaintenanceWindow()
    {
        // A foreign schema and a missing schema are both rejected.
        Assert.Throws<InvalidDataException>(() => Notices.Parse("""{"schema":"other","version":1}"""));
        Assert.Throws<InvalidDataException>(() => Notices.Parse("""{"version":1}"""));

        var feed = Notices.Parse("""
            {"schema":"zalrono-launcher-notices","version":1,
             "notices":[{"id":"changelog-old","kind":"update","date":"","text":{}},{"id":"event","kind":"event","date":"","text":{}}],
             "banners":[{"id":"b","image_url":"b.png","order":2,"link_url":""},{"id":"a","image_url":"a.png","order":1,"link_url":""}],
             "maintenance":{"start_utc":"2026-12-01T10:00:00Z","end_utc":"2026-12-01T12:00:00Z"}}
            """);
        // Banners come out sorted by their order field, not by their position in the JSON.
        Assert.Equal(["a", "b"], feed.Banners.Select(b => b.Id));
        var start = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        // The window includes its start and excludes its end, where MaintenanceLeft becomes null.
        Assert.False(feed.InMaintenance(start.AddTicks(-1)));
        Assert.True(feed.InMaintenance(start));
        Assert.Equal(TimeSpan.FromHours(2), feed.MaintenanceLeft(start));
        Assert.False(feed.InMaintenance(start.AddHours(2)));
        Assert.Null(feed.MaintenanceLeft(start.AddHours(2)));

        // Times with no marker are UTC as their names say, even on a machine in Manila.
        var tz = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Manila");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var unmarked = Notices.Parse("""{"schema":"zalrono-launcher-notices","version":1,"maintenance":{"start_utc":"2026-12-01T10:00:00","end_utc":"2026-12-01T12:00:00"}}""");
            Assert.Equal(TimeSpan.FromHours(2), unmarked.MaintenanceLeft(start));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }

        var fresh = new Notice("changelog-new", "update", "", [], new NoticeAppearance("#fff"));
        var merged = feed.WithChangelog([fresh]);
        // Changelog items already in the feed are replaced by the fresh ones and the other notices
        // are kept after them; an empty list returns the same feed instance.
        Assert.Equal(["changelog-new", "event"], merged.Items.Select(n => n.Id));
        Assert.Equal(feed.Banners, merged.Banners);
        Assert.Same(feed, feed.WithChangelog([]));
    }
}
