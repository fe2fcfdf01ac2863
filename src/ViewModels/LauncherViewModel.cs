using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using ObvaVia.Core;
using ObvaVia.Services;

namespace ObvaVia.ViewModels;

/// <summary>
/// State the UI binds to. Every label is bound to this rather than set
/// from code, so a language switch re-renders it in place.
/// </summary>
internal sealed class LauncherViewModel : INotifyPropertyChanged
{
    /// <summary>The latest snapshot, published by
    /// <see cref="LauncherEngine"/>. Replaced wholesale rather than
    /// mutated, so anything reading it doesn’t need to lock.</summary>
    private Snapshot _snapshot = new(Stage.Loading);

    private IReadOnlyList<NoticeCard>? _cards;
    private string _clientVersion;
    private Notices _notices = Core.Notices.LoadBaked();
    private bool? _serverOnline;
    private int _selectedPage;
    private bool _motionEnabled = true;
    private bool _closeOnPlay = true;
    private string _gameDir;

    public event PropertyChangedEventHandler? PropertyChanged;

    // ── Snapshot ──────────────────────────────────────────────────────────

    public void Update(Snapshot s)
    {
        _snapshot = s;

        // A completed retry publishes `Idle(Verified)`, which clears
        // `Failed` — so a help card left open would linger over the
        // healthy state instead of closing with the error it explained.
        if (s.Stage != Stage.Failed)
        {
            // This assigns the backing property directly, without raising a change event, because
            // the Raise(null) below already announces it.
            ErrorHelpOpen = false;
        }

        // Passing a null name tells WPF that every property changed. That is needed here because
        // nearly every bound value derives from the snapshot, and naming them one by one would
        // miss any that get added later.
        Raise(null); // every derived value may have changed
    }

    /// <summary>The latest snapshot, for code that needs the raw state rather
    /// than a bound value.</summary>
    public Snapshot Current => _snapshot;

    /// <summary>The client version the server says is current — separate
    /// from the launcher’s own.</summary>
    public void SetClientVersion(string version)
    {
        _clientVersion = version;
        // The client version appears only in PackageText, so that is the only property that needs
        // to be announced.
        Raise(nameof(PackageText));
    }

    public void SetServerOnline(bool? online)
    {
        _serverOnline = online;
        Raise(nameof(ServerStatusText));
        // ServerOnline is tri-state, and ServerOffline is true only for a confirmed false. That
        // lets the view leave the indicator neutral while the value is still unknown.
        Raise(nameof(ServerOnline));
        Raise(nameof(ServerOffline));
    }

    public void SetNotices(Notices notices)
    {
        _notices = notices;
        // This drops the cards built from the previous feed so that Notices rebuilds from the new
        // items on its next read.
        _cards = null;
        Raise(nameof(Notices));
        // RegisterUrl has its own plain setter that raises nothing. This line refreshes its
        // visibility whenever a feed arrives.
        Raise(nameof(RegisterVisible));
    }

    /// <summary>The loaded feed — the full JSON part, which
    /// <see cref="NoticeCard"/> doesn’t carry.</summary>
    public Notices? Feed => _notices;

    public void SetGameDir(string dir)
    {
        _gameDir = dir;
        Raise(nameof(GameFolderText));
        Raise(nameof(HasGameDir));
    }

    /// <summary>Re-renders every text that comes from the language table,
    /// so a language switch takes effect without a restart.</summary>
    public void RaiseLanguageChanged()
    {
        // The cached cards hold text already translated into the old language. Dropping them makes
        // the next read of Notices rebuild them for the new one.
        _cards = null;
        Raise(null);
    }

    // ── Progress ──────────────────────────────────────────────────────────

    private Stage St => _snapshot.Stage;

    /// <summary>True while the engine rests on the given action.
    ///
    /// The steps rail marks at most one step current: Install while
    /// downloading or patching, or while resting on Install or Update;
    /// Verify while checking; Ready while resting on Play.</summary>
    private bool IdleWith(PrimaryAction a) => St == Stage.Idle && _snapshot.Action == a;

    /// <summary>
    /// At most one of the three step flags is true at a time, because each one covers a disjoint
    /// set of stage and action pairs.
    /// </summary>
    public bool StepInstallActive =>
        St is Stage.Downloading or Stage.Patching ||
        IdleWith(PrimaryAction.DownloadFull) ||
        IdleWith(PrimaryAction.Update);

    public bool StepVerifyActive => St == Stage.Checking;

    public bool StepReadyActive => IdleWith(PrimaryAction.Play);

    /// <summary>True while work is in progress — disables the primary button.
    ///
    /// Loading, checking, downloading and patching are `Stage` cases, so
    /// the screen reads the mode it is *in* instead of guessing from
    /// elapsed time.</summary>
    public bool Busy => St is Stage.Loading or Stage.Checking or Stage.Downloading or Stage.Patching;

    /// <summary>True while the screen is showing a failure.</summary>
    public bool FailVisible => St == Stage.Failed;

    /// <summary>The transfer strip is shown for the stages that are doing
    /// measurable work, and for an installed client resting on Play.</summary>
    public bool ProgressVisible => St is Stage.Checking or Stage.Downloading or Stage.Patching
        || IdleWith(PrimaryAction.Play);

    /// <summary>Whole percent, 0-100.
    ///
    /// Resting on Play always reports 100 % — an up-to-date install is,
    /// definitionally, finished downloading.</summary>
    public double ProgressPercent =>
        IdleWith(PrimaryAction.Play) ? 100 : Math.Clamp(_snapshot.Progress * 100.0, 0, 100);

    /// <summary>
    /// The invariant culture keeps the decimal point as "." whatever the selected language or
    /// system locale.
    /// </summary>
    public string ProgressPercentText =>
        ProgressPercent.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>The number that answers “is it still working?”.</summary>
    public string TransferText => St switch
    {
        Stage.Downloading => $"{Speed(_snapshot.BytesPerSecond)}  •  {Loc.Get("Ui_TransferEta")} {Eta(_snapshot.Eta)}",
        Stage.Checking => Loc.Get("Status_CheckingFiles"),
        Stage.Patching => Loc.Get("Status_Patching"),
        Stage.Idle when _snapshot.Action == PrimaryAction.Play =>
            Loc.Get(_snapshot.Verified ? "Status_Verified" : "Status_UpToDate"),
        _ => string.Empty,
    };

    public string PackageText =>
        !string.IsNullOrEmpty(_clientVersion) ? Loc.Format("Status_Client", _clientVersion) : string.Empty;

    public string DetailText => St switch
    {
        Stage.Loading => Loc.Get("Status_Loading"),

        // At rest the subtitle explains the action the button offers.
        Stage.Idle => _snapshot.Action switch
        {
            PrimaryAction.Play => Loc.Get("Status_Ready"),
            PrimaryAction.DownloadFull => Loc.Get("Status_NotInstalled"),
            PrimaryAction.Update => Loc.Get("Status_UpdateAvailable"),
            PrimaryAction.UpdateLauncher => Loc.Get("Status_LauncherUpdate"),
            PrimaryAction.Maintenance => Loc.Get("Status_Maintenance"),
            _ => _snapshot.Detail,
        },

        // Every other stage shows the engine's own detail line.
        _ => _snapshot.Detail,
    };

    /// <summary>The failure message, or empty when there is none.</summary>
    public string ErrorText =>
        FailVisible ? $"{Loc.Get("Error")}: {_snapshot.Error}" : string.Empty;

    // ── Primary action ────────────────────────────────────────────────────

    /// <summary>What the button does — what the engine would do if clicked.
    /// On failure the stale snapshot action is irrelevant: the screen must
    /// offer a way to run the flow again, so the failure shows as Retry.</summary>
    public PrimaryAction PrimaryAction => FailVisible ? PrimaryAction.Retry : _snapshot.Action;

    public string PrimaryActionText
    {
        get
        {
            // The Busy check runs before the action switch, so while work runs the label reads as
            // working even if the snapshot still carries an old action.
            if (Busy)
            {
                return Loc.Action("working");
            }

            return PrimaryAction switch
            {
                PrimaryAction.Play => Loc.Action("play"),
                PrimaryAction.DownloadFull => Loc.Action("install"),
                PrimaryAction.Update => Loc.Action("update"),
                PrimaryAction.UpdateLauncher => Loc.Action("selfupdate"),
                PrimaryAction.Retry => Loc.Action("retry"),
                PrimaryAction.Maintenance => Loc.Format("Maintenance_Pattern", Eta(_snapshot.MaintenanceLeft)),
                _ => string.Empty,
            };
        }
    }

    /// <summary>Maintenance is informational only — the client cannot
    /// start until it clears, so the button must not suggest otherwise.</summary>
    public bool PrimaryActionEnabled => !Busy && PrimaryAction != PrimaryAction.Maintenance;

    /// <summary>The main hero button is a fixed-size stage prop. The glyph is
    /// therefore derived from the state that is already rendered instead of
    /// being another user-chosen mode: Play, Install and Update -> the
    /// download arrow, Retry -> repair. Busy simply removes the arrow while
    /// keeping the stable button geometry.</summary>
    public string? PrimaryActionIconSource => Busy
        ? null
        : PrimaryAction switch
        {
            PrimaryAction.Play or PrimaryAction.DownloadFull or PrimaryAction.Update => "pack://application:,,,/assets/ui/icons/download.png",
            PrimaryAction.Retry => "pack://application:,,,/assets/ui/icons/repair.png",
            _ => null,
        };

    /// <summary>
    /// This is false while busy and for actions without a glyph (UpdateLauncher, Maintenance), so
    /// the view can collapse the icon slot.
    /// </summary>
    public bool PrimaryActionHasIcon => PrimaryActionIconSource is not null;

    /// <summary>Labels longer than 18 characters drop from 20 px to 17 px so
    /// they fit the fixed-size button.</summary>
    public double PrimaryActionFontSize =>
        PrimaryActionText.Length > 18 ? 17 : 20;

    // ── Tools ─────────────────────────────────────────────────────────────

    public bool CanRepair => !Busy && !IdleWith(PrimaryAction.DownloadFull);

    /// <summary>Repatch re-applies only what the client already carries, so
    /// it needs a game folder.</summary>
    public bool CanRepatch => CanRepair && HasGameDir;

    // ── Error help ────────────────────────────────────────────────────────

    /// <summary>Whether the help control belongs in the window. Help never
    /// applies to Checking, so this mirrors <see cref="FailVisible"/>.</summary>
    public bool ErrorHelpVisible => FailVisible;

    /// <summary>Whether the help card is open.
    ///
    /// Interaction state on the view model, not in <see cref="_snapshot"/>:
    /// the engine publishes snapshots often, and carrying this inside one
    /// would mean a download tick could close the text the player is in
    /// the middle of reading.</summary>
    public bool ErrorHelpOpen { get; private set; }

    private ErrorHelpEntry Help => ErrorHelp.For(_snapshot.HelpKey);

    public string ErrorHelpTitle => Help.Title;
    public string ErrorHelpCause => Help.Cause;
    public IReadOnlyList<string> ErrorHelpSteps => Help.Steps;
    public string ErrorHelpContact => Loc.Get("Help_ContactUs");

    public void ToggleErrorHelp()
    {
        // The card opens only while a failure is showing. Toggling in any other state always
        // leaves it closed, so a click that races a successful retry cannot open help over the
        // healthy screen.
        ErrorHelpOpen = !ErrorHelpOpen && ErrorHelpVisible;
        Raise(nameof(ErrorHelpOpen));
    }

    /// <summary>Closed from code only when the situation it described has
    /// changed — a retry that succeeded clears the error, so the card
    /// would otherwise keep explaining a failure that is no longer
    /// shown.</summary>
    public void CloseErrorHelp()
    {
        ErrorHelpOpen = false;
        Raise(nameof(ErrorHelpOpen));
    }

    // ── Navigation ────────────────────────────────────────────────────────

    /// <summary>0 Home, 1 News, 2 Settings.</summary>
    public int SelectedPage
    {
        get => _selectedPage;
        set
        {
            // Assigning the same page raises nothing, so no bindings are re-run for a no-op
            // navigation.
            if (_selectedPage != value)
            {
                _selectedPage = value;
                Raise(nameof(SelectedPage));
            }
        }
    }

    public bool MotionEnabled
    {
        get => _motionEnabled;
        set { if (_motionEnabled != value) { _motionEnabled = value; Raise(nameof(MotionEnabled)); } }
    }

    public bool CloseOnPlay
    {
        get => _closeOnPlay;
        set { if (_closeOnPlay != value) { _closeOnPlay = value; Raise(nameof(CloseOnPlay)); } }
    }

    /// <summary>
    /// A new list is built on every read. The view gets its display names in the order that
    /// Loc.Languages gives.
    /// </summary>
    public IReadOnlyList<string> Languages => Loc.Languages.Select(l => l.DisplayName).ToList();

    public string Language
    {
        get => Loc.DisplayNameFor(Loc.Language);
        set
        {
            // A display name that maps to no code, or to the current language, is ignored, so
            // re-selecting the same entry does not trigger a language switch.
            var code = Loc.CodeFor(value);
            if (code is not null && code != Loc.Language)
            {
                Loc.SetLanguage(code);
            }
        }
    }

    // ── News ──────────────────────────────────────────────────────────────

    /// <summary>Notices in the feed’s own order — the feed decides what to
    /// show first.</summary>
    public IReadOnlyList<NoticeCard> Notices => _cards ??= _notices.Items
        .Select(n => NoticeCard.From(n, Loc.Language))
        .ToList();

    /// <summary>Where the Register link points; the link is hidden when
    /// this is unset.</summary>
    public string? RegisterUrl { get; set; }

    public bool RegisterVisible => !string.IsNullOrEmpty(RegisterUrl);

    // ── Textual theme ─────────────────────────────────────────────────────

    public bool HasGameDir => !string.IsNullOrEmpty(_gameDir);

    public string GameFolderText => HasGameDir
        ? Loc.Format("Ui_GameFolder", _gameDir)
        : Loc.Get("Ui_GameFolderNone");

    /// <summary>Null until the server status is known, so the dot doesn't
    /// claim the server is offline before the first probe completes.</summary>
    public bool? ServerOnline => _serverOnline;
    public bool ServerOffline => _serverOnline == false;

    public string ServerStatusText => _serverOnline switch
    {
        true => Loc.Get("Server_Online"),
        false => Loc.Get("Server_Offline"),
        null => Loc.Get("Server_Checking"),
    };

    public string NavHome => Loc.Get("Ui_NavHome");
    public string NavNews => Loc.Get("Ui_NavNews");
    public string NavRegister => Loc.Get("Ui_NavRegister");
    public string NavSettings => Loc.Get("Ui_NavSettings");
    public string NoticesTitle => Loc.Get("Ui_NoticesTitle");
    public string VerifiedFiles => Loc.Get("Ui_VerifiedFiles");
    public string NoticesLead => Loc.Get("Ui_NoticesLead");
    public string OfficialChannel => Loc.Get("Ui_OfficialChannel");
    public string BannerDiscordTitle => Loc.Get("Ui_BannerDiscordTitle");
    public string BannerDiscordBody => Loc.Get("Ui_BannerDiscordBody");
    public string BannerDiscordButton => Loc.Get("Ui_BannerDiscordButton");
    public string InstallTitle => Loc.Get("Ui_InstallTitle");
    public string InstallBody => Loc.Get("Ui_InstallBody");
    public string VerifyTitle => Loc.Get("Ui_VerifyTitle");
    public string VerifyBody => Loc.Get("Ui_VerifyBody");
    public string ReadyTitle => Loc.Get("Ui_ReadyTitle");
    public string ReadyBody => Loc.Get("Ui_ReadyBody");
    public string GameActions => Loc.Get("Ui_GameActions");
    public string RepairText => Loc.Action("repair");
    public string RepatchText => Loc.Action("repatch");
    public string ToolsHint => Loc.Get("Ui_ToolsHint");
    public string NewsTitle => Loc.Get("Ui_NewsTitle");
    public string NewsLead => Loc.Get("Ui_NewsLead");
    public string ViewChangelog => Loc.Get("Ui_ViewChangelog");
    public string SettingsTitle => Loc.Get("Ui_SettingsTitle");
    public string LanguageLabel => Loc.Get("Ui_LanguageLabel");
    public string MotionLabel => Loc.Get("Ui_MotionLabel");
    public string CloseOnPlayLabel => Loc.Get("Ui_CloseOnPlayLabel");
    public string GameTitle => Loc.Get("Ui_GameTitle");
    public string GameBody => Loc.Get("Ui_GameBody");
    public string GameSetup => Loc.Get("Ui_GameSetup");
    public string OpenGameFolder => Loc.Get("Ui_OpenGameFolder");
    public string ErrorHelpFixTitle => Loc.Get("Ui_ErrorHelpFix");
    public string ErrorHelpTooltip => Loc.Get("Ui_ErrorHelpTooltip");
    public string ErrorHelpCloseText => Loc.Get("Ui_ErrorHelpClose");
    public string MinimizeName => Loc.Get("Minimize");
    public string MaximizeName => Loc.Get("Maximize");
    public string CloseName => Loc.Get("QuitApp");

    /// <summary>
    /// Speed uses decimal units, so 1000 B/s is 1 KB/s. For example, 850,000 B/s shows as "850
    /// KB/s" and 2,450,000 B/s shows as "2.5 MB/s". A zero or negative rate means no measurement
    /// yet, so it shows a dash instead of "0 KB/s".
    /// </summary>
    private static string Speed(long bps) => bps switch
    {
        <= 0 => "—",
        < 1_000_000 => (bps / 1_000.0).ToString("0", CultureInfo.InvariantCulture) + " KB/s",
        _ => (bps / 1_000_000.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s",
    };

    private static string Eta(TimeSpan? t)
    {
        if (t is not { } span || span <= TimeSpan.Zero)
        {
            return "—";
        }

        // Hours count past 24, so a span of 25 hours shows as "25:00:00". A null, zero or negative
        // span shows as a dash, and the maintenance label and the download ETA share this rule.
        return string.Format(CultureInfo.InvariantCulture, @"{0:00}:{1:mm\:ss}", (int)span.TotalHours, span);
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>A news card, already mapped to live text for the current
    /// language. Records give value equality, so WPF does not re-render a
    /// card whose text and colour are unchanged — which matters once
    /// notices can refresh over the network.</summary>
    public sealed record NoticeCard(string Tag, string Title, string Body, string Date, string Accent, string? Link = null)
    {
        /// <summary>True when the card has somewhere to go — drives whether
        /// the whole card is a button and whether its link chip shows. A
        /// card might not, and then it takes no input at all rather than
        /// faking one.</summary>
        public bool HasLink => !string.IsNullOrEmpty(Link);

        /// <summary>True unless the notice carries no ribbon label. A feed
        /// entry without one just renders without its chip rather than
        /// showing an empty bubble.</summary>
        public bool HasTag => !string.IsNullOrEmpty(Tag);

        /// <summary>The date is optional in the schema, and an absent one
        /// is left out entirely rather than rendered as an empty column —
        /// which also lets the title reclaim the full card width.</summary>
        public bool HasDate => !string.IsNullOrEmpty(Date);

        public static NoticeCard From(Core.Notice n, string lang)
        {
            var t = n.TextFor(lang);
            return new NoticeCard(
                t.Tag,
                t.Title,
                t.Body,
                n.Date,
                n.Appearance?.Color ?? AccentFor(n.Kind),
                string.IsNullOrWhiteSpace(n.LinkUrl) ? null : n.LinkUrl);
        }

        /// <summary>
        /// Kind names are matched exactly and are case-sensitive. An unknown or differently cased
        /// kind falls back to the default blue.
        /// </summary>
        private static string AccentFor(string kind) => kind switch
        {
            "update" => "#3D6FA8",
            "event" => "#C061F7",
            "maintenance" => "#F5A623",
            "security" => "#FF5C6C",
            _ => "#4F9DFF",
        };
    }
}
