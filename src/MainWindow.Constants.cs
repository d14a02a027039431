/*
 * Holds MainWindow's fixed values, shared brushes and small holder types: ports, size and count
 * limits, timer intervals, colours, module catalogues and picker choices that the rest of the
 * window reads. Static readonly brushes and colours are built once when the type initializes, so
 * every window instance shares them, and it also shares the DecodedAvatars cache. The nested
 * classes and records each hold one row, tile or choice, and several override ToString so a
 * ComboBox shows a readable label. A few instance members give window state (account, member key,
 * role, last-spoke times) shorter names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Mivovo.Models;
using WpfColor = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

#pragma warning disable WPF0001
namespace Mivovo;

public partial class MainWindow : Window
{
    private const int AccountServerPort = 7700;   // the MIVOVO service
    private const int ServerPort = 7777;           // a server of your own, unless you say otherwise
    private const string ServiceDidNotAnswer = "The MIVOVO service didn't answer - check your connection and try again.";
    private const string SupportUrl = "https://www.paypal.com/donate";
    private const string ImageFileFilter = "Pictures (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp";
    private const string AddFriendTag = "add-friend"; // the Tag of the Add Friend item in the member and chat-line menus

    // The title bar's look (dwmapi attribute numbers; the dark mode one was 19 before Windows 10 20H1).
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;
    /// <summary>
    /// DWM reads colour attributes as a COLORREF laid out 0x00BBGGRR; with all three channels at FF
    /// the byte order doesn't matter and the caption text is white.
    /// </summary>
    private const uint TitleBarTextColor = 0xFFFFFF;

    private const string OwnerRoleId = "Owner";
    /// <summary>
    /// Role ids are compared with ==, which is ordinal and case-sensitive, so a role stored as
    /// "owner" would not match OwnerRoleId.
    /// </summary>
    private const string DefaultRoleId = "Member";   // the role everyone new gets
    private const string MivovoKey = "mivovo";       // the member key MIVOVO's own messages come from

    // ADs window: how often to re-check / how long to show each "latest" announcement.
    private static readonly TimeSpan AdsRefreshEvery = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Rotation every 3 minutes is shorter than the 5-minute refresh, so a shown announcement can
    /// change once or more between two re-checks.
    /// </summary>
    private static readonly TimeSpan AdsRotateEvery = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan AdViewAfter = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Each brush is built once, through its helper, when the type initializes, and then shared by
    /// every window instance.
    /// </summary>
    private static readonly Brush AdsMivovoBlue = FrozenAdsBrush(0x5C, 0xC6, 0xFF);
    private static readonly Brush AdsWords = FrozenAdsBrush(220, 223, 228);
    private static readonly Brush AdsQuiet = FrozenAdsBrush(155, 162, 177);
    private static readonly TimeSpan CardBacksEvery = TimeSpan.FromSeconds(60);
    private static readonly WpfColor PanelColor = WpfColor.FromRgb(0x0E, 0x10, 0x14);
    private static readonly WpfColor PickerColor = WpfColor.FromRgb(0x20, 0x24, 0x2C);
    /// <summary>
    /// Takes the larger of the system's horizontal and vertical drag distances, but never less than
    /// 6 px: a system value of 4 gives 6, a value of 10 gives 10.
    /// </summary>
    private static readonly double ChannelDragThreshold = Math.Max(6d, Math.Max(
        System.Windows.SystemParameters.MinimumHorizontalDragDistance,
        System.Windows.SystemParameters.MinimumVerticalDragDistance));
    private static readonly Brush DevDim = DevFrozen(new SolidColorBrush(WpfColor.FromRgb(0x8D, 0x94, 0xA3)));
    private static readonly Brush DevText = DevFrozen(new SolidColorBrush(WpfColor.FromRgb(0xDD, 0xE1, 0xE8)));
    private static readonly Brush DevRowBack = DevFrozen(new SolidColorBrush(WpfColor.FromRgb(0x20, 0x24, 0x2C)));
    /// <summary>
    /// A Text and Author pair; both are whole sentences here.
    /// </summary>
    private static readonly (string Text, string Author) FallbackSaying = ("Fly together. Survive together.", "The greatest crews aren't built on ships. They're built on trust.");

    private static readonly TimeSpan DmFileChunkTimeout = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan DmPictureTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Caps how many emoji matches one search lists, and how many recently used emoji are kept.
    /// </summary>
    private const int MostSearchResults = 80;   // emoji found by a search
    private const int MostRecentKept = 32;      // recently used emoji kept

    /// <summary>
    /// Nine icon file names, one for each emoji category button.
    /// </summary>
    private static readonly string[] CategoryIcons =
    [
        "1f600.png", "1f44b.png", "1f43b.png", "1f354.png", "26bd.png",
        "1f697.png", "1f4a1.png", "2764-fe0f.png", "1f3c1.png",
    ];

    /// <summary>
    /// Five show modes; each Key is the stored value and each Label is what the ComboBox displays
    /// through ToString.
    /// </summary>
    private static readonly FeedShowChoice[] FeedShowChoices =
    [
        new FeedShowChoice("new", "Newest posts"),
        new FeedShowChoice("hot", "Hot posts"),
        new FeedShowChoice("top-day", "Top of the day (once a day)"),
        new FeedShowChoice("top-week", "Top of the week (once a week)"),
        new FeedShowChoice("flair", "Only posts with a flair…"),
    ];

    private const int MostFeeds = 10;

    private static readonly Brush StatusNeutralBrush = MakeFrozenBrush(155, 162, 177);
    private static readonly Brush StatusErrorBrush = MakeFrozenBrush(224, 108, 117);
    private static readonly Brush StatusGoodBrush = MakeFrozenBrush(87, 199, 133);

    /// <summary>
    /// Entries are listed in ascending Level order, each pairing a background brush with a text
    /// brush.
    /// </summary>
    private static readonly (int Level, Brush back, Brush fore)[] LevelColours =
    [
        (1, Frozen(42, 51, 70), Frozen(183, 195, 214)),
        (5, Frozen(29, 63, 94), Frozen(159, 221, 255)),
        (10, Frozen(22, 74, 68), Frozen(143, 240, 210)),
        (20, Frozen(71, 46, 99), Frozen(218, 185, 255)),
        (35, Frozen(94, 60, 16), Frozen(255, 198, 109)),
    ];

    /// <summary>
    /// Three of these four starting levels (1, 5, 10, 20) match LevelColours thresholds;
    /// LevelColours adds one more at 35.
    /// </summary>
    private static readonly LevelTier[] SuggestedTiers =
    [
        new LevelTier { From = 1, Name = "Recruit" },
        new LevelTier { From = 5, Name = "Goblin" },
        new LevelTier { From = 10, Name = "Veteran" },
        new LevelTier { From = 20, Name = "Warlord" },
    ];

    private const int MostLevel = 100;

    /// <summary>
    /// The third entry carries U+FE0F, the variation selector that asks for the emoji rather than
    /// text presentation of the heart.
    /// </summary>
    private static readonly string[] DefaultQuickReactions = ["👍", "😂", "❤\uFE0F"];

    private static readonly Brush MeterVoiceBrush = MakeMeterBrush(35, 165, 90);
    private static readonly Brush MeterQuietBrush = MakeMeterBrush(107, 114, 128);

    /// <summary>
    /// Picture is a factory rather than one element because a WPF element can have only one parent;
    /// each call builds a fresh icon for each place it is shown.
    /// </summary>
    private static readonly EventAnswer AnswerUp = new("interested", "Interested", WpfColor.FromRgb(59, 224, 122),
        () => Thumb(WpfColor.FromRgb(59, 224, 122), false));
    private static readonly EventAnswer AnswerMaybe = new("maybe", "Maybe", WpfColor.FromRgb(255, 177, 59),
        () => QuestionMark(WpfColor.FromRgb(255, 177, 59)));
    private static readonly EventAnswer AnswerDown = new("declined", "Can't make it", WpfColor.FromRgb(255, 75, 62),
        () => Thumb(WpfColor.FromRgb(255, 75, 62), true));

    /// <summary>
    /// SVG-style path markup for the thumb icon, kept as a string and parsed into geometry when
    /// drawn.
    /// </summary>
    private const string ThumbPath = "M1,21 H5 V9 H1 Z M23,10 C23,8.9 22.1,8 21,8 H14.69 L15.64,3.43 L15.67,3.11 C15.67,2.7 15.5,2.32 15.23,2.05 L14.17,1 L7.59,7.59 C7.22,7.95 7,8.45 7,9 V19 C7,20.1 7.9,21 9,21 H18 C18.83,21 19.54,20.5 19.84,19.78 L22.86,12.73 C22.95,12.5 23,12.26 23,12 V10 Z";
    private const int MostEvents = 20;
    /// <summary>
    /// 256 * 1024 is 262,144 bytes.
    /// </summary>
    private const int MostEventPictureBytes = 256 * 1024;
    private const int MostDonations = 200;
    /// <summary>
    /// One trillion, written with digit separators.
    /// </summary>
    private const long MostTreasury = 1_000_000_000_000;
    private const int ModuleIconCanvas = 128;   // the pixels an uploaded icon or avatar is made to fit

    private static readonly (string Key, string Name)[] ModuleIcons =
    [
        ("target", "Target"),
        ("elite", "Elite"),
        ("star", "Star"),
        ("lightning", "Lightning"),
        ("rank", "Rank"),
        ("treasury", "Treasure chest"),
        ("strategy", "Strategy"),
        ("danger", "Danger"),
        ("orig_target", "Target (original art)"),
        ("orig_elite", "Elite (original art)"),
        ("orig_alliance", "Handshake (original art)"),
        ("orig_star", "Star (original art)"),
        ("orig_lightning", "Lightning (original art)"),
        ("orig_rank", "Rank (original art)"),
        ("orig_treasury", "Treasure chest (original art)"),
        ("orig_strategy", "Strategy (original art)"),
        ("orig_danger", "Danger (original art)"),
    ];

    /// <summary>
    /// These six keys are exactly the ModuleKinds whose OnServer flag is true.
    /// </summary>
    private static readonly string[] ServerModuleKeys = ["treasury", "events", "spotlight", "leaderboard", "tradehub", "fleet"];

    /// <summary>
    /// Each of these seven constants equals a Key in ModuleKinds; renaming a key means changing
    /// both places.
    /// </summary>
    private const string TreasuryModule = "treasury";
    private const string EventsModule = "events";
    private const string SpotlightModule = "spotlight";
    private const string LeaderboardModule = "leaderboard";
    private const string TradeHubModule = "tradehub";
    private const string FleetViewModule = "fleetview";
    private const string DailyDriverModule = "dailydriver";

    /// <summary>
    /// Nine kinds, each Key with a display Name, an OnServer flag, a default size and the sizes it
    /// may take; new ModuleSize[1] is a one-element array holding ModuleSize's default value.
    /// </summary>
    private static readonly ModuleKind[] ModuleKinds =
    [
        new ModuleKind("treasury", "Org Treasury", true, ModuleSize.Small, new ModuleSize[1]),
        new ModuleKind("fleet", "Org Fleet", true, ModuleSize.Wide, [ModuleSize.Wide]),
        new ModuleKind("events", "Events", true, ModuleSize.Small, [ModuleSize.Small, ModuleSize.Medium, ModuleSize.Large]),
        new ModuleKind("spotlight", "Custom", true, ModuleSize.Medium, [ModuleSize.Small, ModuleSize.Medium]),
        new ModuleKind("tradehub", "Trade Hub", true, ModuleSize.Small, [ModuleSize.Small, ModuleSize.Medium]),
        new ModuleKind("leaderboard", "Leaderboard", true, ModuleSize.Small, [ModuleSize.Small, ModuleSize.Medium]),
        new ModuleKind("fleetview", "Fleet View", false, ModuleSize.Small, new ModuleSize[1]),
        new ModuleKind("recentdm", "Most Recent Direct Message", false, ModuleSize.Wide, [ModuleSize.Wide]),
        new ModuleKind("dailydriver", "Daily Driver", false, ModuleSize.Small, new ModuleSize[1]),
    ];

    /// <summary>
    /// Nine sample ship entries totalling 32 ships.
    /// </summary>
    private static readonly FleetCount[] ExampleOrgFleet =
    [
        new FleetCount("Kraken", 3),
        new FleetCount("Carrack", 4),
        new FleetCount("Odin", 1),
        new FleetCount("F7A Hornet", 8),
        new FleetCount("Cutlass Black", 5),
        new FleetCount("C2 Hercules", 2),
        new FleetCount("Prospector", 6),
        new FleetCount("Polaris", 1),
        new FleetCount("Corsair", 2),
    ];

    /// <summary>
    /// Two digits, so a count of one ship type stays between 0 and 99.
    /// </summary>
    private const int MostOfOneShip = 99;
    /// <summary>
    /// Tied to the grid's small width, so a fleet tile lines up with a one-block module.
    /// </summary>
    private const double FleetTileWidth = ModuleGrid.SmallWidth;

    private static readonly (string Size, string Label, ModuleSize Kind)[] PicsSizes =
    [
        ("Small", "Small - one block", ModuleSize.Small),
        ("Tall", "Medium - 1 wide, 2 tall", ModuleSize.Tall),
        ("Square", "Large - 2 wide, 2 tall", ModuleSize.Square),
    ];

    /// <summary>
    /// A key is the prefix followed by the module's id, so an id "abc" becomes "pics:abc" on Org
    /// Home and "homepics:abc" on My Home.
    /// </summary>
    private const string PicsPrefix = "pics:";         // a Pics module's key on Org Home, before its id
    private const string HomePicsPrefix = "homepics:"; // and on My Home
    private const int MostPicsBase64 = 1_000_000;

    private static readonly TimeSpan PushToTalkPollInterval = TimeSpan.FromMilliseconds(20);
    /// <summary>
    /// Polling every 20 ms checks the key 50 times a second; the 200 ms release delay spans ten
    /// polls.
    /// </summary>
    private static readonly TimeSpan PushToTalkReleaseDelay = TimeSpan.FromMilliseconds(200);

    private static readonly string[] TradeKindChoices = ["Selling and buying", "Selling (WTS)", "Buying (WTB)"];
    private static readonly string[] TradeSortChoices = ["Newest first", "Price: low to high", "Price: high to low", "Best reputation"];

    private const string AllCategories = "All categories";

    private static readonly TimeSpan RailUnreadInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(4);

    private static readonly Brush PanelButtonOff = Brushes.Transparent;
    private static readonly Brush PanelButtonOn = Frozen("#3A1E22");
    private static readonly Brush PanelTileNormal = Frozen("#1B1E24");
    private static readonly Brush PanelTileActive = Frozen("#2B3A66");

    /// <summary>
    /// Static, so every window instance shares one cache; keys compare ordinally, so two keys
    /// differing only in case make separate entries.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> DecodedAvatars = new(StringComparer.Ordinal);

    private static readonly TimeSpan VoiceHandoverQuiet = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan HandoverWait = TimeSpan.FromSeconds(4);

    /// <summary>
    /// 320 by 180 is 16:9; at the largest scale of 2.5 a tile would be 800 by 450.
    /// </summary>
    private const double VoiceTileWidth = 320;
    private const double VoiceTileHeight = 180;
    private const double MostVoiceTileScale = 2.5;
    /// <summary>
    /// On a work area 1920 by 1080, these shares give 1632 by 972.
    /// </summary>
    private const double DefaultScreenWidthShare = 0.85;   // of the work area, on first run
    private const double DefaultScreenHeightShare = 0.9;
    private const double MembersPanelUsual = 280;
    private const double SettingsMinWidth = 720;
    private const double SettingsMinHeight = 480;
    private const double LeaderboardRowHeight = 24;   // a 20 px row and the gap under it
    private const double GifTileWidth = 160;
    private const double GifTileHeight = 110;
    private const double StickerTile = 100;
    private const int HostedMostSounds = 24;   // a soundboard's size when the server doesn't say
    private const string DefaultTextCategory = "Text chats";
    private const string DefaultVoiceCategory = "Voice chats";
    private const string LockGlyph = "🔒";
    /// <summary>
    /// The custom format name a dragged channel is stored under in the drag data, so drops can tell
    /// a channel drag from other dragged content.
    /// </summary>
    private const string ChannelDragFormat = "MIVOVO.Channel";

    /// <summary>
    /// Usernames match case-insensitively, so "Pilot" and "pilot" count as the same friend.
    /// </summary>
    private static bool IsFriend(FriendInfo f, string name)
        => string.Equals(f.Username, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a wrapping text block with space only above it; line height is 1.45 times the font
    /// size, so the default 14 gives 20.3.
    /// </summary>
    private static TextBlock WrappedText(string text, Brush colour, double size = 14, FontWeight? weight = null, double top = 10)
    {
        var block = new TextBlock { Text = text, Foreground = colour, FontSize = size };
        block.FontWeight = weight ?? FontWeights.Normal;
        block.TextWrapping = TextWrapping.Wrap;
        block.LineHeight = size * 1.45;
        block.Margin = new Thickness(0, top, 0, 0);
        return block;
    }

    /// <summary>
    /// Compares two lists as collections that ignore order, not as sets: duplicates count.
    /// </summary>
    private static bool SameItems(List<string>? a, List<string>? b)
    {
        // Two null lists count as the same; one null and one present do not.
        if (a == null && b == null)
            return true;
        if (a == null || b == null)
            return false;
        // Both lists are sorted with the default string comparer, then compared item by item:
        // ["b","a"] equals ["a","b"], but ["a","a"] differs from ["a"].
        return a.OrderBy(x => x).SequenceEqual(b.OrderBy(x => x));
    }

    /// <summary>
    /// True only if the name has a recorded time less than 400 ms before now: spoke at .000 and now
    /// .300 gives true, now .500 gives false.
    /// </summary>
    private bool SpokeJustNow(string name, DateTime now)
        => _lastSpokeAt.TryGetValue(name, out var at) && now - at < TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Being disconnected always counts as not owner, whatever role id is stored.
    /// </summary>
    private bool IsServerOwner => _chatClient.IsConnected && MyRoleId == OwnerRoleId;

    /// <summary>The roles in the role editor: the Owner's above the rest.</summary>
    public List<RoleInfo> EditorRoles => [OwnerRole, .. CurrentRoles];

    private string MyAccount => _accountUsername;
    private string? MyKey => _myMemberKey;

    /// <summary>Loads a listing's picture, full size when asked, for the lightbox.</summary>
    private Action<TradeListingPayload, Image, bool> TradePictureLoader => LoadTradePicture;

    /// <summary>
    /// One emoji as offered in the picker; Tip wraps the name in colons, so "smile" shows as
    /// ":smile:".
    /// </summary>
    public sealed class EmojiChoice
    {
        public required string Text { get; init; }
        public required string Name { get; init; }
        public ImageSource? Picture { get; init; }
        public string Tip => ":" + Name + ":";
    }

    public sealed class EmojiCategoryChoice
    {
        public required int Index { get; init; }
        public required string Name { get; init; }
        public ImageSource? Icon { get; init; }
    }

    /// <summary>
    /// ToString returns Label because a ComboBox with no template displays an item's ToString.
    /// </summary>
    public sealed record FeedShowChoice(string Key, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Holds the controls of one feed's editor row so its values can be read back later; Id
    /// identifies the feed apart from its source text.
    /// </summary>
    private sealed class FeedRow
    {
        public required Border Box { get; init; }
        public required string Id { get; init; }
        public required CheckBox On { get; init; }
        public required TextBox Source { get; init; }
        public required ComboBox Show { get; init; }
        public required TextBox Flair { get; init; }
        public required ComboBox Most { get; init; }
        public required ComboBox Channel { get; init; }
    }

    /// <summary>
    /// One picture result tile with its link, tooltip, size and the element that shows it.
    /// </summary>
    public sealed class KlipyTile
    {
        public required string Slug { get; init; }
        public required string Url { get; init; }
        public required string Tip { get; init; }
        public required double TileWidth { get; init; }
        public required double TileHeight { get; init; }
        public required FrameworkElement View { get; init; }
    }

    public sealed record LevelMemberChoice(string Key, string Name)
    {
        public override string ToString() => Name;
    }

    public sealed class QuickReaction
    {
        public required string Emoji { get; init; }
    }

    /// <summary>
    /// Value is the stored answer key, Name the shown text, Colour its tint, and Picture builds its
    /// icon.
    /// </summary>
    private sealed record EventAnswer(string Value, string Name, WpfColor Colour, Func<FrameworkElement> Picture);

    /// <summary>
    /// Every member is fixed at creation except ImageBase64, which changes when a picture is picked
    /// or removed.
    /// </summary>
    private sealed class EventEditorRow
    {
        public required Grid Row { get; init; }
        public required TextBox Name { get; init; }
        public required TextBox When { get; init; }
        public required string Id { get; init; }
        public required Border PictureButton { get; init; }
        public string? ImageBase64 { get; set; }
    }

    /// <summary>
    /// Wraps only the module key being dragged; as a record it compares by value.
    /// </summary>
    private sealed record ModuleDragData(string Key);

    private sealed partial record ModuleKind(string Key, string Name, bool OnServer, ModuleSize DefaultSize, ModuleSize[] Sizes);
}
