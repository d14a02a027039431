using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Speech.Recognition;
using Mivovo.Models;
using Mivovo.Services;
using forms = System.Windows.Forms;
using drawing = System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.Wave;

namespace Mivovo
{
    /// Mivovo — the full app: a Mivovo profile with your friends list and private messages,
    /// plus servers you can open — join your own Mivovo Server or any other person's.
    public partial class MainWindow : Window
    {
        private readonly Dictionary<string, (string Version, GifPlayer.Frames Frames)> _adPictures = new(StringComparer.Ordinal); // the images you lay onto a live ad
        private AdsPayload? _ads;                     // the ads the account server last gave; null before it has answered
        private AdItem? _showingAd;                   // the ad on screen
        private int _adIndex;                         // where the ad on screen is in the list
        private bool _adsLoading;
        private DispatcherTimer? _adsRefreshTimer;
        private DispatcherTimer? _adsRotateTimer;
        private DispatcherTimer? _adViewTimer;        // counts a view once an ad has been on screen long enough
        private readonly System.Collections.ObjectModel.ObservableCollection<BlockedUserInfo> _blockedUsers = new();
        private readonly System.Collections.Generic.HashSet<string> _cardBacksAsked = new(System.StringComparer.OrdinalIgnoreCase);
        private DateTime _cardBacksAskedUtc = DateTime.MinValue;
        private DateTime _cardBackPickedUtc = DateTime.MinValue;
        private string _textCategoryName = ""; // "" while the Text category shows its default name
        private string _voiceCategoryName = ""; // "" while the Voice category shows its default name

        private readonly List<ChatMessage> _allMessages = new();          // every message for the current server
        private readonly AccountConnection _account;                      // the MIVOVO service, for what is about you rather than one server
        private readonly string? _userId;                                  // the signed-in account
        private readonly string _accountUsername;
        private string? _currentHost;                                      // the server we're connected to; null for none
        private bool _currentIsCentral;                                    // that server is on the MIVOVO service
        private bool _isSwitchingServers;                                  // the disconnect coming is a change of server, not leaving
        private string? _lastConnectFailure;                               // why the last connection didn't work, worded
        private bool _sessionExpiredShown;
        private bool _serverSyncRunning;                                   // your server list is being fetched
        private bool _serverSyncQueued;                                    // and asked for again meanwhile
        private bool _fillingKeepSignedIn;
        private bool _personalShown;                                       // your home or private chats were showing last
        private bool _devChecked;
        private bool _isDeveloper;
        private int _currentPort = ServerPort;                             // which server's messages we're currently viewing
        private readonly ObservableCollection<ChatMessage> _displayedMessages = new();
        private readonly ObservableCollection<DmConversationInfo> _dmConversations = new(); // one row per person you hold a private chat with
        private readonly ObservableCollection<DirectMessageInfo> _displayedDmMessages = new(); // the messages in the private chat you have open
        private long _dmMaxFileBytes = 25L * 1024 * 1024; // the most any person may send in one private file
        private int _dmFileChunkBytes = 512 * 1024;       // how much of a private file is sent in each step
        private readonly Dictionary<string, (string Peer, string FileName, bool Complete)> _dmFileStates = new(StringComparer.Ordinal); // files being sent or received privately, by file id
        private string? _currentDmUsername;                 // whose private chat is open; null for none
        private string? _currentDmUserId;
        private DateTime _dmMessagesFetchedUtc;
        private string? _dmShownSignature;                  // what the open chat last showed, so an unchanged one isn't redrawn
        private StickyScroll? _dmScroll;
        private DirectMessageInfo? _dmReplyingTo;
        private Dictionary<string, DateTime>? _dmLastSeenFromThem; // the newest message seen from each person; null until first learnt
        private bool _dmPicturesAllowed;
        private int _dmMaxPictureBytes;
        private int _dmMaxPreviewBytes;
        private bool _dmFilesAllowed;
        private PicturePreparer.Prepared? _pendingDmPicture; // the picture waiting above the private message box
        private int _dmPictureStaging;                      // counts pictures staged and cleared there
        private string? _pendingDmFile;                     // the file waiting there, by path
        private bool _dmFileSending;
        private CancellationTokenSource? _dmFileCancel;
        private object? _lastRightClickedItem;              // the row a shared context menu was opened on

        private readonly ObservableCollection<EmojiChoice> _emojiShown = new(); // the emoji tiles showing right now (search results, or one category)
        private readonly ObservableCollection<EmojiCategoryChoice> _emojiCategories = new(); // the category tabs along the bottom
        public ObservableCollection<QuickReaction> QuickReactions { get; } = new(); // the one-click reactions at the bottom of the picker, oldest first
        private TextBox? _emojiTarget;                      // the box a picked emoji goes into
        private int _emojiCategory;                         // the category showing (-1: recently used)
        private TextBox? _addTarget;                        // the message box the add menu was opened for
        private TextBox? _formatBox;                         // the box the formatting bar is over
        private object? _reactionTarget;                    // the message the picker reacts to
        private readonly MicTester _micTester = new();                    // the quick recording that tests the microphone
        private DispatcherTimer? _micTestMeterTimer;
        private double _micTestShownLevel;                                 // the meter's level, falling back slowly
        private bool _loadingMicVolume;
        private readonly Dictionary<string, ImageSource> _eventPictureCache = new(); // picture bytes → image, so scrolling the channel does not decode again each time
        private Dictionary<string, EventTally> _eventTallies = new();     // each event's answers, counted, from the server
        private bool _eventTalliesKnown;                                   // the server has sent them
        private EventEditorRow? _eventPictureRow;                          // the editor row a cropped event picture goes to
        private ModuleEvent? _eventPictureOnModule;                        // or the event on the Next up row it goes to
        private ImageSource? _eventPlaceholder;
        private string? _spotlightPictureDraft;                            // the Custom module's picture in the editor, base64
        private string? _moduleBeingEdited;                                // the module key the editor is open for
        private bool _moduleDragged;                                       // a tile was just dragged, so its click is no click
        private readonly List<FeedRow> _feedRows = new();                  // one row per feed on the Feeds page
        private readonly List<EventEditorRow> _eventRows = new(); // one row per event in the event editor
        private readonly List<(ShipInfo Info, FrameworkElement Row, TextBox Box)> _fleetRows = new(); // one row per ship in the fleet editor
        private readonly Dictionary<string, ImageSource> _moduleIconCache = new(); // each module's uploaded icon, so channel icons show them
        private List<FleetCount> _serverFleet = ExampleOrgFleet.OrderByDescending(f => f.Count).ThenBy(f => f.Ship).ToList(); // most ships first
        private readonly List<(string Maker, FrameworkElement Heading)> _fleetHeadings = new(); // one row per type-heading in the fleet editor
        private Dictionary<string, int>? _myFleet;                         // your ships, as the account server has them
        private OrgFleetMembersPayload? _fleetMembers;                     // every member's ships, for the owner
        private bool _serverFleetOpen;
        private readonly ObservableCollection<FriendInfo> _friends = new();
        private readonly ObservableCollection<FriendInfo> _incomingRequests = new();
        private readonly ObservableCollection<FriendInfo> _outgoingRequests = new();
        private readonly ObservableCollection<ServerInviteInfo> _incomingServerInvites = new(); // server invitations waiting for your answer
        private DispatcherTimer? _addFriendStatusTimer;
        private DispatcherTimer? _notificationsPollTimer;
        private readonly ObservableCollection<KlipyTile> _klipyTiles = new();        // the animations showing now: featured when you have searched nothing, search results after
        private string _klipyKind = "gifs";                                          // which kind of animation the picker shows
        private string _klipyQuery = "";                                             // what you last searched for; "" shows the featured ones
        private string? _klipyFilledFor;                                             // the kind and search the tiles are for
        private int _klipyPage;
        private bool _klipyHasNext;
        private bool _klipyLoading;
        private int _klipyAsk;                                                       // counts searches, so an older answer is dropped
        private bool _klipySilent;                                                   // the search box is being set, not typed in
        private DispatcherTimer? _klipyTyping;                                       // waits for the typing to stop
        private readonly List<(Grid Row, TextBox From, TextBox Label)> _tierRows = new(); // one row per level in the editor
        private readonly Dictionary<string, int> _levelPoints = new();              // each member's points here

        private string _shownLevelsSetup = ""; // the levels setup the levels panel was last drawn with — when that changes, the tiles are rebuilt

        private readonly List<(Grid Row, TextBox Name, TextBox Amount)> _donationRows = new(); // one row per donation in the editor
        private readonly ObservableCollection<MyTradeItem> _myTrades = new(); // what you have offered or bought, loaded from the server
        private TradesPayload? _trades;                           // the server's Trade Hub; null until it arrives
        private string? _tradeDetailId;                           // the listing open in the detail view
        private RepDetailPayload? _tradeRep;                      // the ratings shown there
        private TradeListingPayload? _tradeTilePressed;
        private string? _tradeEditingId;                          // the listing being edited; null for a new one
        private PicturePreparer.Prepared? _tradeEditPicture;
        private bool _tradeEditRemovePicture;
        private bool _myTradesLoading;
        private DispatcherTimer? _myTradesTimer;
        private (string Host, int Port, string ListingId, DateTime Until)? _openListingOnArrival; // a listing to open once its server's hub arrives
        private readonly HashSet<string> _micsNotWanted = new(StringComparer.Ordinal); // the microphones you have rejected
        private string? _offeredMic;                                       // the new microphone the banner offers
        private DispatcherTimer? _newMicTimer;
        private bool _fillingAudioDevices;
        private readonly ObservableCollection<NoticeItem> _notices = new(); // the notices on My Home, oldest first, each opening what it is about
        private double _channelPanelWanted = 260;  // the left panel's width, in the tuning dialog's own numbers
        private double _membersPanelWanted = MembersPanelUsual;  // the right panel's width, in the tuning dialog's own numbers
        private readonly Dictionary<string, Button> _picsElements = new(StringComparer.Ordinal); // each Pics tile, by its key
        private readonly Dictionary<string, (string Version, ImageSource Image)> _picsImages = new(StringComparer.Ordinal); // each Pics tile's decoded image, so scrolling does not load it again each time
        private (bool OnServer, string? Id, string Size)? _picsCropping; // the Pics module a cropped picture goes to
        private byte[]? _viewerBytes;                                      // the full picture in the viewer
        private PictureInfo? _viewerImage;
        private object? _viewerMessage;                                    // the message it belongs to
        private PicturePreparer.Prepared? _pendingPicture;                 // the picture waiting above the message box
        private int _pictureStaging;                                       // counts pictures staged and cleared there
        private ServerFeaturesPayload? _serverFeatures;                    // what the connected server supports; null until it says
        private readonly PictureCache _pictureCache = PictureCache.ForThisPc(); // the pictures already downloaded, so they are not downloaded again
        private readonly SemaphoreSlim _pictureFetches = new(3, 3); // no more than three downloads at once
        private HashSet<string> _privateChannels = new(StringComparer.OrdinalIgnoreCase); // the private rooms right now
        private HashSet<string> _readOnlyChannels = new(StringComparer.OrdinalIgnoreCase); // the announcement rooms right now
        private Dictionary<string, ChannelAccessRule> _channelAccess = new(StringComparer.OrdinalIgnoreCase); // each channel's rule about who may see and post in it
        private bool _fillingChannelAccess;
        private ItemsControl? _channelDragList;                            // the channel list a drag started in
        private string? _channelDragName;
        private Point _channelDragStart;
        private bool _channelDragInProgress;
        private bool _closingCategoryBox;
        private double _cropBaseScale = 1;    // how the fitted image's own dimensions map onto the box it is shown in
        private double _cropPreviewScale = 1; // the extra zoom on top of that, for picking a smaller part of it
        private CropTarget _cropTarget;
        private BitmapImage? _cropSourceBitmap;
        private bool _cropDragging;
        private Point _cropDragStart;
        private double _cropDragStartX;
        private double _cropDragStartY;
        private bool _cropReturnToAccountSettings; // the crop goes back to the settings it was opened from
        private bool _cropReturnToServerSettings;
        private string? _pendingNewServerIconPath; // the icon for a server not made yet
        private readonly Dictionary<string, string> _remoteNameColors = new(StringComparer.OrdinalIgnoreCase);
        private int _pushToTalkKey = (int)System.Windows.Forms.Keys.RControlKey;
        private DateTime _pushToTalkLastDownUtc = DateTime.MinValue; // when the push-to-talk code last heard its key pressed, so it can tell a real release from a gap in the key's own presses
        private bool _pushToTalk;
        private bool _pushToTalkHeld;
        private bool _choosingPushToTalkKey; // the next key pressed becomes the push-to-talk key
        private DispatcherTimer? _pushToTalkTimer;

        // How many are in voice on each of your servers, by server id.
        private readonly Dictionary<string, int> _railVoice = new();

        private readonly ObservableCollection<MemberRowView> _members = new();
        private List<UserRoleInfo> _roster = new();

        private string _myRole = DefaultRoleId;
        private string _roleColor = "#99AAB5";
        private string? _myMemberKey;                    // your member key on this server
        private string? _myRoleFromServer;
        private string? _myRoleIdFromServer;
        private HashSet<string>? _myPermissionsFromServer;
        private List<RoleInfo>? _serverRoles;            // null on a server without editable roles
        private RoleInfo? _serverOwnerRole;
        private string? _selectedRoleId;                 // the role open in the role editor
        private bool _loadingRoleEditor;
        private bool _roleEditorDirty;                   // it has changes not saved
        private bool _roleSavePending;
        private string? _pendingNewRoleName;             // a role just made, to select when it comes back
        private string? _roleIconEmoji;
        private string? _roleIconImage;                  // base64
        private readonly List<StreamWindow> _watchWindows = new();
        private readonly HashSet<StreamWindow> _askedForSharePass = new(); // share windows the server has been asked for a pass for
        private readonly HashSet<StreamWindow> _stoppedNoticeGiven = new(); // have been told its broadcast is already gone
        private StreamWindow? _shareWindow;                // your own screen share
        private bool _sharing;
        private bool _seenOurselvesLive;
        private StreamRelay? _streamRelay;                 // the one connection to the server's stream relay
        private string? _watchWhenJoinedKey;               // a stream to open once the voice channel is joined
        private DateTime _watchWhenJoinedUntil;

        private readonly ObservableCollection<string> _textChannels = new() { "general", "random" };
        private readonly ObservableCollection<string> _voiceChannels = new() { "General", "Gaming", "Chill", "AFK" };
        private string _channelKindToCreate = "text";
        private string _channelKindBeingEdited = "text";
        private string _channelNameBeingEdited = "";
        private readonly SoundboardStore _soundboardStore = SoundboardStore.ForThisPc();
        private readonly Dictionary<string, (SoundboardPlayedPayload played, DateTime heardAt)> _soundsWaiting = new();
        private readonly HashSet<string> _soundsAskedFor = new();
        private DateTime _soundboardClosedUtc = DateTime.MinValue;
        private SoundboardPayload? _soundboard;
        private string? _editingSoundId;                   // the sound being changed; null when adding one
        private SoundClip.Made? _chosenSoundClip;
        private string? _chosenSoundEmoji;
        private string _myStatus = "online"; // the status you set for yourself — online, away, busy or invisible
        private DateTime _statusPickedAtUtc = DateTime.MinValue; // when you last set it
        private bool _serviceHasStatuses; // the MIVOVO service keeps statuses
        private readonly ReadTracker _read = new();                          // when each conversation was last read, so it can show what you have not seen
        // Trade Hub pictures are never saved — memory only.
        private readonly Dictionary<string, ImageSource> _tradePictures = new();
        private readonly Dictionary<string, (bool Unread, int Mentions)> _railUnread = new();    // per server on the rail, by server id: unread chat, and how many mentions — the channel rows carry their own
        private DispatcherTimer? _railUnreadTimer;
        private readonly HashSet<System.Windows.Controls.Button> _textChannelRows = new();  // the row made for each channel in Text chats, whatever it is called
        private readonly ObservableCollection<RecentServerView> _serverRail = new();
        private readonly AudioClient _audioClient = new AudioClient(); // your microphone → people in your channel, and theirs back to your speakers
        private readonly ObservableCollection<VoiceParticipantView> _voiceParticipants = new();
        private List<VoiceParticipant> _lastVoiceParticipants = new();
        private readonly Dictionary<string, ImageSource> _remoteAvatars = new(StringComparer.OrdinalIgnoreCase); // avatar images from server, cached — never own avatar
        private readonly ConcurrentDictionary<string, DateTime> _lastSpokeAt = new(StringComparer.OrdinalIgnoreCase); // when each person was last heard speaking
        private string _voiceAwayName = ""; // the name of the server you're kept in voice on while looking at another
        private DateTime _voiceHandoverQuietUntil = DateTime.MinValue;
        private HashSet<string> _keeperLastPeople = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<VoiceParticipant>> _voiceStateByChannel = new(StringComparer.OrdinalIgnoreCase); // everyone on every voice channel, by the server's own name for it
        private readonly Dictionary<string, ObservableCollection<VoiceParticipantView>> _voiceSidebarRows = new(StringComparer.OrdinalIgnoreCase); // one live list per voice channel, under its row on the left — the same rows, in both places
        private string? _currentVoiceChannel;              // the voice channel you're in; null for none
        private bool _muted;
        private bool _deafened;
        private ChatClient? _voiceKeeper;                  // the second connection that keeps you in voice on another server
        private string? _voiceAwayHost;
        private int _voiceAwayPort;
        private int _currentServerInVoice;
        private int _awayServerInVoice;
        private (uint SessionId, byte[] Key)? _mainVoiceSession; // this server's voice key, kept while voice is away
        private bool _voiceTilesWatched;
        private bool _avatarRedrawPending;
        private readonly ChatClient _chatClient = new ChatClient();
        private readonly List<EmbeddedServerHost> _embeddedServers = new();
        private string _currentTextChannel = "general";
        private ServerSettings _settings = new ServerSettings();
        private readonly StickyScroll _chatScroll;
        private ChatMessage? _replyingTo;
        private object? _forwarding;                       // the message being forwarded
        private ForwardTargetsPayload? _forwardTargets;

        // ---------- startup ----------
        /// Takes the login screen's answer: who is signed in now. Everything this screen can show —
        /// your profile, your servers, your friends — belongs to that account, and changes when it does.
        public MainWindow(string userId, string accountUsername)
        {
            InitializeComponent();
            FreezeWatch.Start(Dispatcher);
            _account = new AccountConnection(() => ResolveAccountServerHost(), AccountServerPort);
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            PreviewKeyUp += MainWindow_PreviewKeyUp;
            PreviewMouseDown += MainWindow_PreviewMouseDown;
            WindowIcon.Apply(this);

            _userId = userId;
            _accountUsername = (accountUsername ?? "").Trim();

            MessagesList.ItemsSource = _displayedMessages;
            _chatScroll = new StickyScroll(ChatScrollViewer);
            VoiceParticipantsList.ItemsSource = _voiceParticipants;
            MembersList.ItemsSource = _members;
            TextChannelsList.ItemsSource = _textChannels;
            VoiceChannelsList.ItemsSource = _voiceChannels;

            _chatClient.MessageReceived += OnMessageReceived;
            _chatClient.ChatHistoryReceived += OnChatHistoryReceived;
            _chatClient.VoiceStateReceived += OnVoiceStateReceived;
            _chatClient.ServerIdentityReceived += OnServerIdentityReceived;
            _chatClient.RosterReceived += OnRosterReceived;
            _chatClient.AvatarReceived += OnAvatarReceived;
            _chatClient.NameColorReceived += OnNameColorReceived;
            _chatClient.PermissionDenied += OnPermissionDenied;
            _chatClient.Disconnected += OnDisconnected;
            _chatClient.Kicked += OnKicked;
            _chatClient.VoiceSessionReceived += OnVoiceSessionReceived;
            _chatClient.VoiceMovedTo += OnVoiceMovedTo;
            _chatClient.OwnMembershipReceived += OnOwnMembershipReceived;
            _chatClient.ServerRolesReceived += OnServerRolesReceived;
            InitializeEditMessages();
            _chatClient.ReadStateReceived += OnReadStateReceived;
            _chatClient.ChannelRenamed += OnChannelRenamed;
            ChatClient.SessionExpired += OnSessionExpired;

            LoadSettings();
            ApplyStartupWindowSize();
            ApplyStartupPanelWidths();

            InitializeFleet();
            InitializeModuleDragging();
            InitializeLevels();
            InitializeEventResponses();
            _audioClient.ApplyDeviceSelection(_settings.AudioInputDeviceName, _settings.AudioOutputDeviceName);
            _audioClient.DevicesChanged += OnAudioDevicesChanged;
            _audioClient.NewMicrophoneFound += OnNewMicrophoneFound;
            _audioClient.WatchDevices();
            InitializeVoiceVolumes();
            InitializeNoiseReduction();
            InitializeMicVolume();
            InitializeMessageSounds();
            InitializeSpeakingIndicator();
            InitializePushToTalk();
            InitializeUnread();
            InitializeEmoji();
            InitializeSoundboard();
            InitializeMessageBar();
            InitializeTradeHub();
            _chatClient.OrgFleetMembersReceived += OnOrgFleetMembersReceived;
            InitializePictures();
            InitializeScreenShare();
            InitializeNotices();
            InitializeUpdates();
            VersionStampText.Text = MivovoUpdater.CurrentVersion is { Length: > 0 } stamped
                ? $"v{stamped}" : "";
            InitializeUserHome();
            InitializeFriends();
            InitializeDirectMessages();
            InitializeCardBacks();
            InitializeFormatBar();
            InitializeServerSettings();
            RefreshIdentityEditVisibility();

            // Startup always begins at the personal home screen (your stats),
            // not whichever server you happened to be in last time.
            ShowOnlyView(UserHomeView);
            SyncAvatarWithAccountAsync();
            // The account server is told your name and colour, so they follow you wherever you are.
            PushDisplayNameToAccountServerAsync(_settings.Username);
            PushNameColorToAccountServerAsync(_settings.NameColor);
        }

        private void LoadSettings()
        {
            _settings = SettingsStore.Load();
            ResolveAccountData();
            EmojiText.SetLabel(ServerNameText, _settings.ServerName);
            RefreshServerFleetTile(_settings.ServerName);
            EmojiText.SetLabel(TopBannerServerName, _settings.ServerName);
            YourNameText.Text = _settings.Username;
            UserBrandingHeader.Text = _settings.Username;
            HomeTitleText.Text = _settings.HomeTitle;
            EmojiText.SetText(HomeDescriptionText, _settings.HomeDescription);
            ApplyNameColor(_settings.NameColor);
            _chatClient.NameColor = _settings.NameColor;

            if (_settings.AvatarImagePath is not null && TryLoadImage(_settings.AvatarImagePath, out var avatar))
            {
                YourAvatar.Fill = new ImageBrush(avatar) { Stretch = Stretch.UniformToFill };
            }

            if (_settings.BannerImagePath is not null && TryLoadImage(_settings.BannerImagePath, out var banner))
            {
                ServerBanner.Background = new ImageBrush(banner) { Stretch = Stretch.UniformToFill };
                ServerBannerPlaceholder.Visibility = Visibility.Collapsed;
            }
            RefreshTopBannerDisplay();
            RefreshFleetTile();
            RefreshDailyDriverTile();
            ShowDailyMivovo();

            ApplyHomeModules();
            ApplyServerModules();

            if (_settings.HomeImagePath is not null && TryLoadImage(_settings.HomeImagePath, out var home))
            {
                HomeImageBackground.Background = new ImageBrush(home) { Stretch = Stretch.UniformToFill };
                HomeImagePlaceholder.Visibility = Visibility.Collapsed;
            }
        }
        /// Puts your account's own name and picture in front of whatever was stored on this computer. The first time after an account was removed,
        /// the previous account's name and picture are still a file away — this is what stops them showing up on the account that came next.
        private void ResolveAccountData()
        {
            if (string.IsNullOrEmpty(_userId)) return;
            if (_settings.ProfilesByUserId.TryGetValue(_userId, out var profile))
            {
                _settings.Username = profile.Username;
                _settings.AvatarImagePath = profile.AvatarImagePath;
                _settings.NameColor = profile.NameColor;
                _settings.UserTopBannerImagePath = profile.UserTopBannerImagePath;
                _settings.FleetTileImagePath = profile.FleetTileImagePath;
                _settings.DailyDriverImagePath = profile.DailyDriverImagePath;
                _settings.HomeModules = profile.HomeModules;
            }
            else
            {
                _settings.Username = string.IsNullOrWhiteSpace(_accountUsername) ? "You" : _accountUsername;
                _settings.AvatarImagePath = null;
                _settings.NameColor = "#5865F2";
                _settings.UserTopBannerImagePath = null;
                _settings.FleetTileImagePath = null;
                _settings.DailyDriverImagePath = null;
                _settings.HomeModules = null;
            }
            _settings.RecentServers = _settings.RecentServersByUserId.TryGetValue(_userId, out var servers) ? servers : new List<RecentServerEntry>();
            SaveSettings();
        }

        private void SaveSettings()
        {
            // What is on screen is written down under the account it belongs to — the same file as
            // anyone else's, so switching back to that account puts the same things in front of it again.
            if (!string.IsNullOrEmpty(_userId))
            {
                _settings.ProfilesByUserId[_userId] = new PersonalProfile
                {
                    Username = _settings.Username,
                    AvatarImagePath = _settings.AvatarImagePath,
                    NameColor = _settings.NameColor,
                    UserTopBannerImagePath = _settings.UserTopBannerImagePath,
                    FleetTileImagePath = _settings.FleetTileImagePath,
                    DailyDriverImagePath = _settings.DailyDriverImagePath,
                    HomeModules = _settings.HomeModules,
                };
                _settings.RecentServersByUserId[_userId] = _settings.RecentServers;
            }
            SettingsStore.Save(_settings);
        }

        private static bool TryLoadImage(string path, out BitmapImage bitmap)
        {
            bitmap = new BitmapImage();
            if (!File.Exists(path)) return false;
            try
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache; // re-uploaded files must not show a stale cached frame
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                return true;
            }
            catch { return false; }
        }

        // ---------- nav ----------
        private void ShowOnlyView(UIElement viewToShow)
        {
            var wasPersonalShown = _personalShown;
            UserHomeView.Visibility = ReferenceEquals(viewToShow, UserHomeView) ? Visibility.Visible : Visibility.Collapsed;
            ServerHomeView.Visibility = ReferenceEquals(viewToShow, ServerHomeView) ? Visibility.Visible : Visibility.Collapsed;
            VoiceView.Visibility = ReferenceEquals(viewToShow, VoiceView) ? Visibility.Visible : Visibility.Collapsed;
            ChatView.Visibility = ReferenceEquals(viewToShow, ChatView) ? Visibility.Visible : Visibility.Collapsed;
            DmView.Visibility = ReferenceEquals(viewToShow, DmView) ? Visibility.Visible : Visibility.Collapsed;
            TradeHubView.Visibility = ReferenceEquals(viewToShow, TradeHubView) ? Visibility.Visible : Visibility.Collapsed;

            var isPersonal = ReferenceEquals(viewToShow, UserHomeView) || ReferenceEquals(viewToShow, DmView);
            ServerBrandingHeader.Visibility = isPersonal ? Visibility.Collapsed : Visibility.Visible;
            UserBrandingHeader.Visibility = isPersonal ? Visibility.Visible : Visibility.Collapsed;
            ServerBanner.Visibility = isPersonal ? Visibility.Collapsed : Visibility.Visible;
            ServerHomeRow.Visibility = isPersonal ? Visibility.Collapsed : Visibility.Visible;
            HomeButton.Visibility = ReferenceEquals(viewToShow, UserHomeView) ? Visibility.Collapsed : Visibility.Visible;
            ChannelListSection.Visibility = isPersonal ? Visibility.Collapsed : Visibility.Visible;
            DirectMessagesSection.Visibility = isPersonal ? Visibility.Visible : Visibility.Collapsed;
            MembersPanelContent.Visibility = isPersonal ? Visibility.Collapsed : Visibility.Visible;
            FriendsPanelContent.Visibility = isPersonal ? Visibility.Visible : Visibility.Collapsed;
            if (isPersonal && !wasPersonalShown)
            {
                RefreshFriendsAsync();
                RefreshDmConversationsAsync();
            }
            _personalShown = isPersonal;
            if (ReferenceEquals(viewToShow, UserHomeView)) SyncMyServersAsync();
            RefreshTopBannerDisplay();
            RefreshNotices();
            RefreshConnectionText();
        }
        private void Home_Click(object sender, RoutedEventArgs e) => ShowOnlyView(UserHomeView);
        private void ServerHome_Click(object sender, RoutedEventArgs e) => ShowOnlyView(ServerHomeView);
        private async void VoiceChannel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clicked) return;
            // Whichever channel the row was made for — the list's own name for it, not
            // the words shown, so renaming one changes nothing else about it.
            var channel = clicked.Tag as string ?? "General";
            await JoinVoiceChannelAsync(channel);
        }
        private async Task JoinVoiceChannelAsync(string channel)
        {
            FreezeWatch.Step($"joining voice channel '{channel}'");
            if (_voiceKeeper != null) await EndAwayVoiceAsync(false); // joining a channel for real puts an away conversation down
            EmojiText.SetLabel(ChannelTitle, channel);
            _currentVoiceChannel = channel;
            _audioClient.Username = _chatClient.Username;
            // the audio on its own, before the server has said much: hearing people and being heard need no agreement, and a slow server must not keep you waiting in silence
            _audioClient.CurrentChannel = channel;
            _audioClient.StartCapture();
            FreezeWatch.Step($"joining voice channel '{channel}': showing the voice page");
            ShowOnlyView(VoiceView);
            RefreshVoiceBar();
            if (_chatClient.IsConnected)
            {
                RefreshConnectionText();
                FreezeWatch.Step($"joining voice channel '{channel}': telling the server");
                await _chatClient.JoinVoiceChannelAsync(channel);
            }
            else
            {
                EmojiText.SetLabel(ConnectionText, $"Viewing {channel} (connect from My Home to be seen by others)");
                ShowLocalOnlyVoiceTile();
            }
        }
        private void TextChannel_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clicked) return;
            OpenTextChannel(clicked.Tag as string ?? "general");
        }

        /// Puts another channel on screen.
        private void OpenTextChannel(string channel)
        {
            if (_replyingTo != null && !string.Equals(_replyingTo.Channel, channel, StringComparison.OrdinalIgnoreCase))
                CancelReply(); // the message you were replying to belongs to the place you left
            _currentTextChannel = channel;
            RefreshChannelTitle();
            RefreshDisplayedMessages();
            RefreshMessageBoxPermission();
            ShowOnlyView(ChatView);
            UpdateUnread();       // reading it puts the count down
            FocusTypingBox(MessageTextBox);
        }

        // ---------- unread ----------
        /// Fills the rail with your saved servers, then asks the MIVOVO service now and then how much is unread on each.
        private void InitializeUnread()
        {
            RefreshRecentServersList();
            _railUnreadTimer = new DispatcherTimer { Interval = RailUnreadInterval };
            _railUnreadTimer.Tick += (_, _) => _ = SyncMyServersAsync();
            _railUnreadTimer.Start();
        }

        /// The channel on screen is read: the server is told how far, so it counts as read everywhere.
        /// Then the channel rows show what is still unread.
        private void UpdateUnread()
        {
            if (ChatView.Visibility == Visibility.Visible)
            {
                var upTo = _read.MarkSeen(_currentTextChannel, _allMessages);
                if (upTo > 0) _ = _chatClient.MarkReadAsync(_currentTextChannel, upTo);
            }
            RefreshUnreadMarkers();
        }

        /// Where you have read to on this server, from the server.
        private void OnReadStateReceived(ReadStatePayload state, int generation)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (generation != _chatClient.CurrentGeneration) return;
                _read.Apply(state);
                UpdateUnread();
            });
        }

        /// Another server's read state is not this one's: nothing counts as unread until it says.
        private void ForgetReadState()
        {
            _read.Reset();
            RefreshUnreadMarkers();
        }

        /// A text channel got a new name: its messages, how far it was read and being in it go with it.
        private void OnChannelRenamed(string oldName, string newName, int generation)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (generation != _chatClient.CurrentGeneration) return;
                _read.RenameChannel(oldName, newName);
                foreach (var message in _allMessages.Where(m => m.Channel == oldName)) message.Channel = newName;
                if (_currentTextChannel != oldName) return;
                _currentTextChannel = newName;
                RefreshChannelTitle();
            });
        }

    }
}
