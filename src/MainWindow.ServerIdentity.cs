/*
 * Keeps a server's identity (name, home title and description, icon, banners, home and treasury
 * images) and its channel lists in step between the window, the saved settings and the server.
 * Pushes from the server arrive in OnServerIdentityReceived, which checks that the connection
 * generation is still current, writes each Base64 image into a per-host-and-port file, stores the
 * values in _settings, redraws the views and adopts the server's channel lists. Local edits go the
 * other way: each handler updates the view and _settings, calls SaveSettings and then
 * PushServerIdentityAsync. Image picks open a file dialog and hand the file to ShowCropOverlay
 * with a CropTarget. Channel add, rename, access and delete overlays check the input against
 * _textChannels or _voiceChannels and then call _chatClient; none of these handlers changes the
 * local lists itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using Velopack;
using Velopack.Sources;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decodes the Base64 image and writes it under fileName in the roaming "synced" folder,
    /// returning the full path. Null or empty input returns null without touching the disk, and a
    /// failed decode or write also returns null, so the caller clears the stored path in either
    /// case.
    /// </summary>
    static string? SaveSyncedImage(string? base64, string fileName)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            var bytes = Convert.FromBase64String(base64);
            // CreateDirectory does nothing if the folder already exists, but it is needed before
            // the first write on a new install.
            var folder = AppFolders.InRoaming("synced");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            // WriteAllBytes overwrites, so repeated pushes from one host and port reuse one file
            // per image kind.
            File.WriteAllBytes(path, bytes);
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Replaces every character that is invalid in a Windows file name with '_'. For example,
    /// "::1_5000" becomes "__1_5000" because ':' is invalid.
    /// </summary>
    static string SanitizeForFileName(string input)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            input = input.Replace(c, '_');
        return input;
    }

    /// <summary>
    /// Returns every identity field to its default. The settings are cleared and saved before the
    /// views are redrawn, because RefreshTopBannerDisplay reads _settings.TopBannerImagePath and
    /// would otherwise show the old banner.
    /// </summary>
    void ResetServerBranding()
    {
        _settings.ServerName = "MY SERVER";
        RefreshConnectionText();
        _settings.IconImagePath = null;
        _settings.BannerImagePath = null;
        _settings.TopBannerImagePath = null;
        _settings.HomeTitle = "Welcome to MY SERVER";
        _settings.HomeDescription = "Say a little about your server here. Click the pencil to edit.";
        _settings.HomeImagePath = null;
        _settings.TreasuryAmount = null;
        _settings.TreasuryIconImagePath = null;
        _settings.ServerModules = null;
        ResetEventResponses();
        ResetLevels();
        ShowCurrentServerVoice(null);
        // Saved once all identity fields are reset, so no stale image path is persisted.
        SaveSettings();
        ApplyServerModules();
        ResetOrgFleet();

        EmojiText.SetLabel(ServerNameText, _settings.ServerName);
        RefreshServerFleetTile(_settings.ServerName);
        EmojiText.SetLabel(TopBannerServerName, _settings.ServerName);
        HomeTitleText.Text = _settings.HomeTitle;
        EmojiText.SetText(HomeDescriptionText, _settings.HomeDescription);
        // These are the same fallback brush values that OnServerIdentityReceived uses when a
        // banner is missing or fails to load.
        ServerBanner.Background = new SolidColorBrush(Color.FromRgb(53, 59, 82));
        ServerBannerPlaceholder.Visibility = Visibility.Visible;
        RefreshTopBannerDisplay();
        HomeImageBackground.Background = new SolidColorBrush(Color.FromRgb(43, 48, 64));
        HomeImagePlaceholder.Visibility = Visibility.Visible;

        // Fallback channels back, in case we were just sitting in a server's own
        // voice room.
        ResetChannelList(_textChannels, "general", "random");
        ResetChannelList(_voiceChannels, "General", "Gaming", "Chill", "AFK");
        SetCategoryNames("", "");
    }

    /// <summary>
    /// Rebuilds the collection only when its contents differ from the defaults. SequenceEqual
    /// compares ordinally and by position, so ["general","random"] returns early, while
    /// ["General","random"] or a reordered list is cleared and refilled. Skipping the Clear avoids
    /// change notifications to anything bound to the collection.
    /// </summary>
    static void ResetChannelList(ObservableCollection<string> target, params string[] defaults)
    {
        if (target.SequenceEqual(defaults)) return;
        target.Clear();
        foreach (var d in defaults) target.Add(d);
    }

    /// <summary>
    /// Receives the identity payload with the generation of the connection it arrived on. All of
    /// the work is queued to the UI thread, so the generation check runs when the dispatcher gets
    /// to it and uses the generation current at that moment.
    /// </summary>
    void OnServerIdentityReceived(ServerIdentityPayload payload, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            FreezeWatch.Step("taking in the server's name, pictures and channels (server_identity)");
            // A late push from a server already left (a banner pick toasts once its
            // confirmation lands server-side) must not brand the next server.
            if (generation != _chatClient.CurrentGeneration) return;

            // The text fields come straight from the payload, with none of the defaults the local
            // editors apply to empty input.
            _settings.ServerName = payload.ServerName;
            RefreshConnectionText();
            _settings.HomeTitle = payload.HomeTitle;
            _settings.HomeDescription = payload.HomeDescription;

            EmojiText.SetLabel(ServerNameText, payload.ServerName);
            RefreshServerFleetTile(payload.ServerName);
            EmojiText.SetLabel(TopBannerServerName, payload.ServerName);
            HomeTitleText.Text = payload.HomeTitle;
            EmojiText.SetText(HomeDescriptionText, payload.HomeDescription);

            // Builds the key from the current host and port. For example, host "myhost" on port
            // 5000 gives "myhost_5000", so the icon is saved as "icon_myhost_5000.png" and each
            // server keeps its own set of files.
            var key = SanitizeForFileName($"{_currentHost}_{_currentPort}");
            var iconPath = SaveSyncedImage(payload.IconImageBase64, $"icon_{key}.png");
            var bannerPath = SaveSyncedImage(payload.BannerImageBase64, $"banner_{key}.png");
            var topBannerPath = SaveSyncedImage(payload.TopBannerImageBase64, $"topbanner_{key}.png");
            var homePath = SaveSyncedImage(payload.HomeImageBase64, $"home_{key}.png");

            // Each stored path is replaced outright. An image missing from the payload therefore
            // clears the path instead of keeping the previous server's picture, although the old
            // file stays on disk.
            _settings.IconImagePath = iconPath;
            _settings.BannerImagePath = bannerPath;
            _settings.TopBannerImagePath = topBannerPath;
            _settings.HomeImagePath = homePath;
            _settings.TreasuryAmount = payload.TreasuryAmount;
            _settings.TreasuryIconImagePath = SaveSyncedImage(payload.TreasuryIconBase64, $"treasury_{key}.png");
            _settings.ServerModules = payload.Modules;
            ApplyServerModules();
            RefreshLevelsIfSetupChanged();

            // Takes the image branch only when the file was written and TryLoadImage succeeds.
            // Otherwise it shows the same placeholder used for "no banner".
            if (bannerPath != null && TryLoadImage(bannerPath, out var banner))
            {
                ServerBanner.Background = new ImageBrush(banner) { Stretch = Stretch.UniformToFill };
                ServerBannerPlaceholder.Visibility = Visibility.Collapsed;
            }
            else
            {
                ServerBanner.Background = new SolidColorBrush(Color.FromRgb(53, 59, 82));
                ServerBannerPlaceholder.Visibility = Visibility.Visible;
            }

            // Runs after TopBannerImagePath is updated. In the My Home or direct-message view it
            // shows the user's own banner instead, so the new server banner is stored but not yet
            // shown.
            RefreshTopBannerDisplay();

            if (homePath != null && TryLoadImage(homePath, out var home))
            {
                HomeImageBackground.Background = new ImageBrush(home) { Stretch = Stretch.UniformToFill };
                HomeImagePlaceholder.Visibility = Visibility.Collapsed;
            }
            else
            {
                HomeImageBackground.Background = new SolidColorBrush(Color.FromRgb(43, 48, 64));
                HomeImagePlaceholder.Visibility = Visibility.Visible;
            }

            // Settings are saved once, after every field is set. UpdateRecentServer receives the
            // freshly written icon path so the recent-servers entry matches.
            SaveSettings();
            UpdateRecentServer(_currentHost, _currentPort, payload.ServerName, iconPath);

            // An owner can reshape the server's channels (rename, add, delete) in the
            // server settings. Everyone else's lists are still the fallback set, so
            // adopt the server's. Only sent to clients new enough to get it, so older
            // ones keep their own list untouched.
            var oldTextChannels = _textChannels.ToList();
            // oldTextChannels, captured just above before this replacement, keeps the pre-update
            // list for ApplyChannelAccess. A null or empty list in the payload leaves the current
            // list as it is.
            if (payload.TextChannels is { Count: > 0 } serverTextChannels)
                ResetChannelList(_textChannels, payload.TextChannels.ToArray());
            if (payload.VoiceChannels is { Count: > 0 } serverVoiceChannels)
                ResetChannelList(_voiceChannels, payload.VoiceChannels.ToArray());
            // The categories those channels sit under in each list - absent (an older
            // server) falls back to the old two-fixed-sections look.
            SetCategoryNames(payload.TextCategoryName, payload.VoiceCategoryName);

            // The channel being viewed here might have just been renamed (or deleted)
            // by the owner - that doesn't disturb the sidebar (which follows the
            // updated lists above), but the active channel does.
            if (!_textChannels.Any(c => string.Equals(c, _currentTextChannel, StringComparison.OrdinalIgnoreCase)))
            {
                // Falls back to the first channel in the updated list, or to "general" if the list
                // is empty. The membership test above ignores case, so a rename from "Random" to
                // "random" keeps _currentTextChannel as "Random".
                _currentTextChannel = _textChannels.FirstOrDefault() ?? "general";
                // When the chat view is hidden, only the field changes; the title and messages are
                // not redrawn here.
                if (ChatView.Visibility == Visibility.Visible)
                {
                    EmojiText.SetLabel(ChatChannelTitle, "# " + _currentTextChannel);
                    RefreshDisplayedMessages();
                }
            }

            // Receives the payload and the list as it was before the update, so access can be
            // compared against the old channel set.
            ApplyChannelAccess(payload, oldTextChannels);
            // Runs after the lists and the current channel have settled.
            UpdateUnread();

            // Our own voice room can go the same way - the owner can rename or
            // delete it remotely, just as with the channel being viewed above.
            // LeaveVoiceIfNeededAsync will update their own picker list too (to match
            // their own view change back to the home page), so snapshot first.
            if (_currentVoiceChannel != null && _voiceKeeper == null &&
                !_voiceChannels.Any(c => string.Equals(c, _currentVoiceChannel, StringComparison.OrdinalIgnoreCase)))
            {
                var wasViewingVoice = VoiceView.Visibility == Visibility.Visible;
                // The leave is not awaited, so the view switch below happens at once without
                // waiting for it to finish. This path is taken only when _voiceKeeper is null.
                _ = LeaveVoiceIfNeededAsync();
                if (wasViewingVoice)
                    ShowOnlyView(ServerHomeView);
            }
        });
    }

    /// <summary>
    /// After the permission check, a cancelled dialog stops here. A chosen file goes to the crop
    /// overlay, which handles the home image from then on.
    /// </summary>
    void HomeImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!CheckCanEditIdentityOrWarn()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a home page image",
            Filter = ImageFileFilter
        };
        if (dialog.ShowDialog() != true) return;
        ShowCropOverlay(dialog.FileName, CropTarget.HomeImage);
    }

    /// <summary>
    /// Swaps the label for a prefilled text box and selects all of it, so typing replaces the old
    /// title.
    /// </summary>
    void EditHomeTitle_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckCanEditIdentityOrWarn()) return;
        HomeTitleTextBox.Text = HomeTitleText.Text;
        HomeTitleDisplay.Visibility = Visibility.Collapsed;
        HomeTitleTextBox.Visibility = Visibility.Visible;
        HomeTitleTextBox.Focus();
        HomeTitleTextBox.SelectAll();
    }

    /// <summary>
    /// Enter commits the title. Escape hides the box and restores the label without writing to
    /// _settings.
    /// </summary>
    void HomeTitleTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            SaveHomeTitle();
        }
        else if (e.Key == Key.Escape)
        {
            HomeTitleTextBox.Visibility = Visibility.Collapsed;
            HomeTitleDisplay.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Losing focus also commits, so clicking elsewhere saves the title just as Enter does.
    /// </summary>
    void HomeTitleTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        SaveHomeTitle();
    }

    /// <summary>
    /// A blank title becomes "Welcome" (for example, "   " trims to empty). _settings is then read
    /// from the label so the two match. The push is not awaited.
    /// </summary>
    void SaveHomeTitle()
    {
        var newTitle = HomeTitleTextBox.Text.Trim();
        HomeTitleText.Text = string.IsNullOrEmpty(newTitle) ? "Welcome" : newTitle;
        HomeTitleTextBox.Visibility = Visibility.Collapsed;
        HomeTitleDisplay.Visibility = Visibility.Visible;
        _settings.HomeTitle = HomeTitleText.Text;
        SaveSettings();
        _ = PushServerIdentityAsync();
    }

    /// <summary>
    /// Prefilled through EmojiText.GetText, the same form that is stored in settings, rather than
    /// from the rendered label content.
    /// </summary>
    void EditHomeDescription_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckCanEditIdentityOrWarn()) return;
        HomeDescriptionTextBox.Text = EmojiText.GetText(HomeDescriptionText) ?? "";
        HomeDescriptionDisplay.Visibility = Visibility.Collapsed;
        HomeDescriptionTextBox.Visibility = Visibility.Visible;
        HomeDescriptionTextBox.Focus();
        HomeDescriptionTextBox.SelectAll();
    }

    /// <summary>
    /// Enter is not handled here, so the description is saved only when the box loses focus.
    /// </summary>
    void HomeDescriptionTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            HomeDescriptionTextBox.Visibility = Visibility.Collapsed;
            HomeDescriptionDisplay.Visibility = Visibility.Visible;
        }
    }

    void HomeDescriptionTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        SaveHomeDescription();
    }

    /// <summary>
    /// Blank input puts the default prompt text back. That text is then stored and pushed as the
    /// description itself.
    /// </summary>
    void SaveHomeDescription()
    {
        var newDescription = HomeDescriptionTextBox.Text.Trim();
        EmojiText.SetText(HomeDescriptionText, string.IsNullOrEmpty(newDescription) ? "Say a little about your server here. Click the pencil to edit." : newDescription);
        HomeDescriptionTextBox.Visibility = Visibility.Collapsed;
        HomeDescriptionDisplay.Visibility = Visibility.Visible;
        // Round-trips emojis through the same ":name:" form the picker inserts, so
        // what this displays matches what'll get pushed out to every client.
        _settings.HomeDescription = EmojiText.GetText(HomeDescriptionText) ?? "";
        SaveSettings();
        _ = PushServerIdentityAsync();
    }

    void ChangeServerIconMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Reads the recent-server entry from the menu item's DataContext. The host is compared
        // ignoring case and the port exactly, so only the connected server's icon can be changed.
        if (sender is not MenuItem { DataContext: RecentServerView server }) return;
        if (!string.Equals(server.Host, _currentHost, StringComparison.OrdinalIgnoreCase) || server.Port != _currentPort)
        {
            MessageBox.Show("Connect to that server first to change its icon.", "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!CheckCanEditIdentityOrWarn()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a server icon",
            Filter = ImageFileFilter
        };
        if (dialog.ShowDialog() != true) return;
        ShowCropOverlay(dialog.FileName, CropTarget.ServerIcon);
    }

    /// <summary>
    /// Follows the same gate, dialog and crop flow as the home image, with the ServerBanner target.
    /// </summary>
    void ServerBanner_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!CheckCanEditIdentityOrWarn()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a server banner image",
            Filter = ImageFileFilter
        };
        if (dialog.ShowDialog() != true) return;
        ShowCropOverlay(dialog.FileName, CropTarget.ServerBanner);
    }

    void TopBanner_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // My Home's banner is the person's own - no server permission needed to set
        // your own. Everywhere else is still gated on the server's settings.
        var inUserHome = UserHomeView.Visibility == Visibility.Visible || DmView.Visibility == Visibility.Visible;
        // Outside My Home and direct messages, the identity-edit permission applies as it does for
        // the other banners.
        if (!inUserHome && !CheckCanEditIdentityOrWarn()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = inUserHome ? "Choose your personal banner image" : "Choose a top banner image",
            Filter = ImageFileFilter
        };
        if (dialog.ShowDialog() != true) return;
        // Cropped down to banner proportions keeping as much quality as possible, rather than
        // letting it stretch in whatever shape the source image happened to be.
        ShowCropOverlay(dialog.FileName, inUserHome ? CropTarget.UserTopBanner : CropTarget.TopBanner);
    }

    /// Refreshes the top banner's image + "name over image, center" layout to match whether the
    /// personal dashboard or a server is currently showing (they each have their own banner).
    void RefreshTopBannerDisplay()
    {
        // Uses the same visibility test as TopBanner_Click, so the picker and the display agree on
        // which banner is in play.
        var inUserHome = UserHomeView.Visibility == Visibility.Visible || DmView.Visibility == Visibility.Visible;
        var path = inUserHome ? _settings.UserTopBannerImagePath : _settings.TopBannerImagePath;
        if (path != null && TryLoadImage(path, out var img))
        {
            TopBannerImage.Background = new System.Windows.Media.ImageBrush(img) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            TopBannerPlaceholder.Visibility = Visibility.Collapsed;
        }
        else
        {
            TopBannerImage.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(53, 59, 82));
            TopBannerPlaceholder.Visibility = Visibility.Visible;
            TopBannerPlaceholder.Text = inUserHome ? "Click here to change your My Home picture!" : "No banner set — pick one from the server panel";
        }
        // Hidden in My Home because the personal banner carries no server name.
        TopBannerServerName.Visibility = inUserHome ? Visibility.Collapsed : Visibility.Visible;
    }

    void AddTextChannel_Click(object sender, RoutedEventArgs e)
    {
        ShowAddChannelOverlay("text");
    }

    void AddVoiceChannel_Click(object sender, RoutedEventArgs e)
    {
        ShowAddChannelOverlay("voice");
    }

    /// <summary>
    /// Checks the Manage Channels permission before anything else. It records the kind in
    /// _channelKindToCreate for ConfirmAddChannel_Click; any kind other than "voice" is treated as
    /// text.
    /// </summary>
    void ShowAddChannelOverlay(string kind)
    {
        if (!CheckCanOrWarn("ManageChannels", "Your role can't add or change channels (that takes Manage Channels).")) return;
        _channelKindToCreate = kind;
        AddChannelTitleText.Text = kind == "voice" ? "Add a Voice Channel" : "Add a Text Channel";
        NewChannelNameTextBox.Text = "";
        NewChannelNameError.Visibility = Visibility.Collapsed;
        AddChannelOverlay.Visibility = Visibility.Visible;
        NewChannelNameTextBox.Focus();
    }

    void CancelAddChannel_Click(object sender, RoutedEventArgs e)
    {
        AddChannelOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Reuses the confirm handler directly, since KeyEventArgs derives from RoutedEventArgs.
    /// </summary>
    void NewChannelNameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            ConfirmAddChannel_Click(sender, e);
    }

    /// <summary>
    /// Checks in order: an empty name, a case-insensitive duplicate within the same kind (typing
    /// "general" next to "General" is rejected), and then the connection. The overlay closes before
    /// the request is sent.
    /// </summary>
    async void ConfirmAddChannel_Click(object sender, RoutedEventArgs e)
    {
        var name = NewChannelNameTextBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            NewChannelNameError.Text = "A channel name is required.";
            NewChannelNameError.Visibility = Visibility.Visible;
            return;
        }

        var existingList = _channelKindToCreate == "voice" ? _voiceChannels : _textChannels;
        if (existingList.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)))
        {
            NewChannelNameError.Text = "A channel with that name already exists.";
            NewChannelNameError.Visibility = Visibility.Visible;
            return;
        }

        if (!_chatClient.IsConnected)
        {
            NewChannelNameError.Text = "Connect to a server first - channels are added there.";
            NewChannelNameError.Visibility = Visibility.Visible;
            return;
        }

        AddChannelOverlay.Visibility = Visibility.Collapsed;
        // Only the request is sent; this handler does not add the name to either local list.
        await _chatClient.CreateChannelAsync(name, _channelKindToCreate);
    }

    void TextChannelSettings_Click(object sender, MouseButtonEventArgs e)
    {
        // The settings button carries the channel name in its Tag, and any other sender is
        // ignored.
        if (sender is not Button { Tag: string channelName }) return;
        // ManageChannels (same as creating/deleting/renaming a channel) reaches this.
        ShowChannelSettingsOverlay("text", channelName);
        e.Handled = true; // don't also switch into the channel itself
    }

    void VoiceChannelSettings_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button { Tag: string channelName }) return;
        ShowChannelSettingsOverlay("voice", channelName);
        e.Handled = true;
    }

    /// <summary>
    /// Checks the same permission as adding a channel. It stores the kind and name that
    /// SaveChannelSettings_Click and DeleteChannel_Click read later, then fills the access controls
    /// for that channel.
    /// </summary>
    void ShowChannelSettingsOverlay(string kind, string channelName)
    {
        if (!CheckCanOrWarn("ManageChannels", "Your role can't add or change channels (that takes Manage Channels).")) return;
        _channelKindBeingEdited = kind;
        _channelNameBeingEdited = channelName;
        ChannelSettingsTitleText.Text = kind == "voice" ? "Voice Channel Settings" : "Text Channel Settings";
        ChannelSettingsNameTextBox.Text = channelName;
        ChannelSettingsError.Visibility = Visibility.Collapsed;
        ShowChannelAccessSettings(kind, channelName);
        ChannelSettingsOverlay.Visibility = Visibility.Visible;
        ChannelSettingsNameTextBox.Focus();
        ChannelSettingsNameTextBox.SelectAll();
    }

    void CancelChannelSettings_Click(object sender, RoutedEventArgs e)
    {
        ChannelSettingsOverlay.Visibility = Visibility.Collapsed;
    }

    void ChannelSettingsNameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            SaveChannelSettings_Click(sender, e);
    }

    /// <summary>
    /// Sends nothing when the name is unchanged and ChannelAccessToSave returns null. The name
    /// comparison is ordinal, so a change of case alone counts as a rename.
    /// </summary>
    async void SaveChannelSettings_Click(object sender, RoutedEventArgs e)
    {
        var newName = ChannelSettingsNameTextBox.Text.Trim();
        if (string.IsNullOrEmpty(newName))
        {
            ChannelSettingsError.Text = "A channel name is required.";
            ChannelSettingsError.Visibility = Visibility.Visible;
            return;
        }

        var access = ChannelAccessToSave(_channelKindBeingEdited, _channelNameBeingEdited);
        var renaming = !string.Equals(newName, _channelNameBeingEdited, StringComparison.Ordinal);
        if (!renaming && access == null)
        {
            ChannelSettingsOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        var nameConflictList = _channelKindBeingEdited == "voice" ? _voiceChannels : _textChannels;
        // The conflict test skips the channel being edited. Renaming "general" to "General"
        // passes, because its only match is the channel itself.
        if (nameConflictList.Any(c => !string.Equals(c, _channelNameBeingEdited, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(c, newName, StringComparison.OrdinalIgnoreCase)))
        {
            ChannelSettingsError.Text = "A channel with that name already exists.";
            ChannelSettingsError.Visibility = Visibility.Visible;
            return;
        }

        if (!_chatClient.IsConnected)
        {
            ChannelSettingsError.Text = "Connect to a server first - channels are managed there.";
            ChannelSettingsError.Visibility = Visibility.Visible;
            return;
        }

        ChannelSettingsOverlay.Visibility = Visibility.Collapsed;
        // Access is sent before the rename, so that call names the channel as it exists before
        // renaming.
        if (access != null)
            await _chatClient.SetChannelAccessAsync(_channelNameBeingEdited, _channelKindBeingEdited, access.ViewRoles, access.PostRoles);
        if (!renaming) return;
        await _chatClient.RenameChannelAsync(_channelNameBeingEdited, newName, _channelKindBeingEdited);
    }

    /// <summary>
    /// Refuses to delete the last channel of its kind, so a list of count 1 shows the error. The
    /// confirmation comes before the connection check, so an offline user is asked first and then
    /// told to connect.
    /// </summary>
    async void DeleteChannel_Click(object sender, RoutedEventArgs e)
    {
        var list = _channelKindBeingEdited == "voice" ? _voiceChannels : _textChannels;
        if (list.Count <= 1)
        {
            ChannelSettingsError.Text = $"A server needs at least one {_channelKindBeingEdited} channel.";
            ChannelSettingsError.Visibility = Visibility.Visible;
            return;
        }

        var result = MessageBox.Show(
            $"Delete #{_channelNameBeingEdited}? This can't be undone" +
            (_channelKindBeingEdited == "voice" ? "." : " - its message history goes with it."),
            "MIVOVO", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        if (!_chatClient.IsConnected)
        {
            ChannelSettingsError.Text = "Connect to a server first - channels are managed there.";
            ChannelSettingsError.Visibility = Visibility.Visible;
            return;
        }

        ChannelSettingsOverlay.Visibility = Visibility.Collapsed;
        await _chatClient.DeleteChannelAsync(_channelNameBeingEdited, _channelKindBeingEdited);
    }

    // ===== SERVER SETTINGS (owner's in-app way to change this server's identity) =====

    void InitializeServerSettings()
    {
        // Binds the members list to _members once; later changes to that collection show up
        // through the binding.
        SettingsMembersList.ItemsSource = _members;
        BuildPermissionChecks();
    }

    /// <summary>
    /// Refills the text boxes from _settings on every open, so unsaved edits from an earlier open
    /// are discarded, and always starts on the Overview tab.
    /// </summary>
    void OpenServerSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsServerNameTextBox.Text = _settings.ServerName;
        SettingsHomeTitleTextBox.Text = _settings.HomeTitle;
        SettingsHomeDescriptionTextBox.Text = _settings.HomeDescription;
        ServerSettingsStatusText.Text = "";
        RefreshServerSettingsPreviews();
        SelectServerSettingsTab(ServerSettingsTabOverview);
        RefreshServerSettingsAccess();
        RefreshOwnerSettingsTabs();
        ServerSettingsOverlay.Visibility = Visibility.Visible;
    }

    void CloseServerSettings_Click(object sender, RoutedEventArgs e)
    {
        ServerSettingsOverlay.Visibility = Visibility.Collapsed;
    }

    void ServerSettingsTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button tab) SelectServerSettingsTab(tab);
    }

    /// <summary>Lights the tab and shows its page, as the account settings do.</summary>
    void SelectServerSettingsTab(Button selected) => ShowTabPage(ServerSettingsTabList, selected);

    /// <summary>
    /// Each preview is set to null when its path is missing or the image fails to load.
    /// </summary>
    void RefreshServerSettingsPreviews()
    {
        SettingsIconPreview.Source = _settings.IconImagePath != null && TryLoadImage(_settings.IconImagePath, out var img) ? img : null;
        SettingsBannerPreview.Source = _settings.BannerImagePath != null && TryLoadImage(_settings.BannerImagePath, out var banner) ? banner : null;
        SettingsTopBannerPreview.Source = _settings.TopBannerImagePath != null && TryLoadImage(_settings.TopBannerImagePath, out var top) ? top : null;
    }

    /// <summary>
    /// Applies the same defaults as the inline editors: "MY SERVER" for a blank name, "Welcome" for
    /// a blank title and the prompt text for a blank description. The push is awaited, so "Saved."
    /// appears only after it completes.
    /// </summary>
    async void SaveServerGeneralSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!CheckCanEditIdentityOrWarn()) return;
        var newName = SettingsServerNameTextBox.Text.Trim();
        var renderedName = string.IsNullOrEmpty(newName) ? "MY SERVER" : newName;
        EmojiText.SetLabel(ServerNameText, renderedName);
        RefreshServerFleetTile(renderedName);
        EmojiText.SetLabel(TopBannerServerName, renderedName);
        _settings.ServerName = renderedName;
        RefreshConnectionText();

        var newHomeTitle = SettingsHomeTitleTextBox.Text.Trim();
        HomeTitleText.Text = string.IsNullOrEmpty(newHomeTitle) ? "Welcome" : newHomeTitle;
        _settings.HomeTitle = HomeTitleText.Text;

        var newHomeDescription = SettingsHomeDescriptionTextBox.Text.Trim();
        EmojiText.SetText(HomeDescriptionText, string.IsNullOrEmpty(newHomeDescription) ? "Say a little about your server here. Click the pencil to edit." : newHomeDescription);
        _settings.HomeDescription = EmojiText.GetText(HomeDescriptionText) ?? "";

        SaveSettings();
        await PushServerIdentityAsync();
        ServerSettingsStatusText.Foreground = Brushes.LightGreen;
        ServerSettingsStatusText.Text = "Saved.";
    }

    /// <summary>
    /// Closes the settings overlay before cropping and records, in _cropReturnToServerSettings,
    /// that this crop started from server settings.
    /// </summary>
    void SettingsChangeIcon_Click(object sender, MouseButtonEventArgs e)
    {
        if (!CheckCanEditIdentityOrWarn()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a server icon",
            Filter = ImageFileFilter
        };
        if (dialog.ShowDialog() != true) return;
        ServerSettingsOverlay.Visibility = Visibility.Collapsed;
        _cropReturnToServerSettings = true;
        ShowCropOverlay(dialog.FileName, CropTarget.ServerIcon);
    }

    /// <summary>
    /// Mirrors SettingsChangeIcon_Click, but with the ServerBanner crop target.
    /// </summary>
    void SettingsChangeBanner_Click(object sender, MouseButtonEventArgs e)
    {
        if (!CheckCanEditIdentityOrWarn()) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a server banner image",
            Filter = ImageFileFilter
        };
        if (dialog.ShowDialog() != true) return;
        ServerSettingsOverlay.Visibility = Visibility.Collapsed;
        _cropReturnToServerSettings = true;
        ShowCropOverlay(dialog.FileName, CropTarget.ServerBanner);
    }
}
