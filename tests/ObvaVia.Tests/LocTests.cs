/*
 * Tests how ErrorHelp turns an exception into a help key and builds entries from Loc strings, and
 * how a language switch relabels the view model. The second test changes the global Loc language
 * and event wiring, and it restores both in its finally block.
 */
using System.Net;
using System.Net.Http;
using ObvaVia.Services;
using ObvaVia.ViewModels;
using Xunit;

namespace ObvaVia.Tests;

public class LocTests
{
    [Fact]
    public void ErrorHelpMapsEachFailureToItsSection()
    {
        // An HttpRequestException maps to http_status only when it carries a status code and to
        // transport otherwise; cancellation also counts as transport. IOExceptions are told apart
        // by their HResult or by an "in use" message.
        Assert.Equal("http_status", ErrorHelp.KeyFor(new HttpRequestException("x", null, HttpStatusCode.NotFound)));
        Assert.Equal("transport", ErrorHelp.KeyFor(new HttpRequestException("x")));
        Assert.Equal("transport", ErrorHelp.KeyFor(new TaskCanceledException()));
        Assert.Equal("disk_full", ErrorHelp.KeyFor(new IOException("x", unchecked((int)0x80070070))));
        Assert.Equal("files_in_use", ErrorHelp.KeyFor(new IOException("data.grf is in use. Close the game, then try again.")));
        Assert.Equal("files_check", ErrorHelp.KeyFor(new InvalidDataException()));
        Assert.Equal("general", ErrorHelp.KeyFor(new InvalidOperationException()));

        // For each key, the title and cause come from Help_{key}_Title and Help_{key}_Cause. The
        // steps are numbered from 1 with two spaces after the dot, and step N is Help_{key}_StepN.
        foreach (var key in new[] { "general", "http_status", "transport", "disk_full", "files_in_use", "files_check" })
        {
            var help = ErrorHelp.For(key);
            Assert.Equal(Loc.Get($"Help_{key}_Title"), help.Title);
            Assert.Equal(Loc.Get($"Help_{key}_Cause"), help.Cause);
            Assert.NotEmpty(help.Steps);
            Assert.All(help.Steps, (step, i) => Assert.Equal($"{i + 1}.  {Loc.Get($"Help_{key}_Step{i + 1}")}", step));
        }
        // An unknown key falls back to the general entry, compared by title, cause and steps.
        Assert.Equal(ErrorHelp.For("general"), ErrorHelp.For("no_such_kind"), new HelpComparer());
    }

    [Fact]
    public void LanguageSwitchRelabelsTheViewModelAndFallsBackToEnglish()
    {
        var vm = new LauncherViewModel();
        var raised = 0;
        vm.PropertyChanged += (_, e) => raised += e.PropertyName is null ? 1 : 0;
        Loc.LanguageChanged += vm.RaiseLanguageChanged;
        try
        {
            // Both tables have exactly the same keys.
            Assert.Equal(Loc.Table("en").Keys.Order(), Loc.Table("fil").Keys.Order());
            // Setting the display name switches Loc.Language to fil and raises exactly one
            // PropertyChanged with a null name, meaning all properties.
            vm.Language = "Filipino";
            Assert.Equal("fil", Loc.Language);
            Assert.Equal(Loc.Table("fil")["Ui_NavNews"], vm.NavNews);
            Assert.NotEqual(Loc.Table("en")["Ui_NavNews"], vm.NavNews);
            Assert.Equal(1, raised);

            // A fil table holding a single key leaves the other keys, such as Ui_NavHome, to fall
            // back to English.
            Loc.SetLanguage("fil", new Dictionary<string, string> { ["Ui_NavNews"] = "Balita" });
            Assert.Equal(Loc.Table("en")["Ui_NavHome"], vm.NavHome);

            // An unknown code falls back to English, and the view model reports English.
            Loc.SetLanguage("xx");
            Assert.Equal("English", vm.Language);
            Assert.Equal(Loc.Table("en")["Ui_NavNews"], vm.NavNews);
        }
        finally
        {
            // The view model is unsubscribed from the static event and the default language is
            // restored, so later tests start from a clean state.
            Loc.LanguageChanged -= vm.RaiseLanguageChanged;
            Loc.SetLanguage(Loc.Default);
        }
    }

    private sealed class HelpComparer : IEqualityComparer<ErrorHelpEntry>
    {
        /// <summary>
        /// The hash uses only the title, which stays consistent with Equals, since equal entries
        /// have equal titles.
        /// </summary>
        public bool Equals(ErrorHelpEntry? a, ErrorHelpEntry? b) => a!.Title == b!.Title && a.Cause == b.Cause && a.Steps.SequenceEqual(b.Steps);
        public int GetHashCode(ErrorHelpEntry e) => e.Title.GetHashCode();
    }
}
