using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Mivovo.Models;
using Microsoft.Win32;
using MediaBrushes = System.Windows.Media.Brushes;

namespace Mivovo;

public partial class MainWindow
{
    // -------- Icons, and private channels -----------------------------------
    //
    // Which channels are private or read-only comes from the server; these
    // helpers are just how the window shows that.

    /// <summary>True when connected to a server that supports private channels.</summary>
    private bool ServerHasPrivateChannels =>
        _chatClient.IsConnected && (_serverFeatures?.PrivateChannels == true);

    /// <summary>
    /// Any kind other than "voice" is keyed as text, and the name is lowercased, so ("voice",
    /// "General") gives "voice:general".
    /// </summary>
    private static string AccessKey(string kind, string name) => (kind == "voice" ? "voice:" : "text:") + name.ToLowerInvariant();

    /// <summary>
    /// False while disconnected, so sets left over from the last server never show a channel as
    /// private.
    /// </summary>
    private bool IsPrivateChannel(string kind, string? name) => _chatClient.IsConnected && name is not null && _privateChannels.Contains(AccessKey(kind, name));

    /// <summary>
    /// Read-only channels are looked up by bare name, with no kind prefix, unlike the private set.
    /// </summary>
    private bool IsReadOnlyChannel(string? channel) => _chatClient.IsConnected && channel is not null && _readOnlyChannels.Contains(channel);

    /// <summary>"#" normally, the lock glyph in a private channel.</summary>
    private string TextChannelGlyph(string? channel) => IsPrivateChannel("text", channel) ? LockGlyph : "#";

    private void ApplyChannelAccess(ServerIdentityPayload payload, IReadOnlyCollection<string> previousText)
    {
        // All three lookups are rebuilt from the payload each time and compare names
        // case-insensitively; a null list from the server leaves them empty.
        _privateChannels = new HashSet<string>(payload.PrivateChannels ?? [], StringComparer.OrdinalIgnoreCase);
        _readOnlyChannels = new HashSet<string>(payload.ReadOnlyChannels ?? [], StringComparer.OrdinalIgnoreCase);
        _channelAccess = new Dictionary<string, ChannelAccessRule>(payload.ChannelAccess ?? [], StringComparer.OrdinalIgnoreCase);

        // A text channel that is no longer in the list takes its messages out
        // of the window with it.
        var gone = previousText
            .Where(c => !_textChannels.Any(n => string.Equals(n, c, StringComparison.OrdinalIgnoreCase)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The display is redrawn only when a vanished channel actually took messages with it.
        if (gone.Count > 0 && _allMessages.RemoveAll(m => gone.Contains(m.Channel)) > 0)
        {
            RefreshDisplayedMessages();
        }

        // These refreshes read the sets assigned above, so they must run after them.
        RefreshChannelLocks();
        RefreshChannelTitle();
        RefreshMessageBoxPermission();
        RefreshAllMessageActions();
    }

    /// <summary>
    /// Once cleared, every channel reads as public and writable until the next payload arrives.
    /// </summary>
    private void ClearChannelAccess()
    {
        _privateChannels.Clear();
        _readOnlyChannels.Clear();
        _channelAccess.Clear();
    }

    // -------- Showing who can use a channel ------------------------------------

    private void RefreshChannelTitle()
    {
        EmojiText.SetLabel(ChatChannelTitle, $"{TextChannelGlyph(_currentTextChannel)} {_currentTextChannel}");
    }

    /// <summary>The message box and Send work only where your role may write: connected, with Send Messages, in a channel not read-only.</summary>
    private void RefreshMessageBoxPermission()
    {
        // All three conditions must hold; losing the connection disables sending even in a
        // writable channel.
        bool mayWrite = _chatClient.IsConnected && Can("SendMessages") && !IsReadOnlyChannel(_currentTextChannel);
        MessageTextBox.IsEnabled = mayWrite;
        SendButton.IsEnabled = mayWrite;
    }

    private void RefreshChannelLocks()
    {
        // Text rows carry the glyph too, so they are repainted along with the voice locks.
        RefreshUnreadMarkers();

        // Rows that are no longer loaded are dropped before the rest are repainted.
        _voiceChannelRows.RemoveWhere(row => !row.IsLoaded);
        foreach (var row in _voiceChannelRows)
        {
            ApplyVoiceLock(row);
        }
    }

    // The voice channel rows currently loaded, so their lock marks can be
    // repainted when channel access changes.
    private readonly HashSet<Button> _voiceChannelRows = [];

    private void VoiceChannelRow_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button row)
        {
            _voiceChannelRows.Add(row);
            ApplyVoiceLock(row);
        }
    }

    private void VoiceChannelRow_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button row)
        {
            _voiceChannelRows.Remove(row);
        }
    }

    private void TextChannelRow_Loaded(object sender, RoutedEventArgs e)
    {
        // Add is false for a row already tracked, so loading it again does not repaint every row.
        if (sender is Button row && _textChannelRows.Add(row))
        {
            RefreshUnreadMarkers();
        }
    }

    /// <summary>
    /// Paints each text channel row: its glyph, bold while it has chat you haven't read, and the
    /// count of those messages that mention you.
    /// </summary>
    private void RefreshUnreadMarkers()
    {
        // Rows that have left the visual tree are forgotten here, so the set does not keep
        // growing.
        _textChannelRows.RemoveWhere(row => !row.IsLoaded);
        foreach (var row in _textChannelRows)
        {
            if (row.Tag is not string name || row.Content is not Panel panel)
            {
                continue;
            }

            // With no key of your own, an empty key is passed in place of null.
            var (unread, mentions) = _read.Unread(name, _allMessages, MyKey ?? "");
            row.FontWeight = unread ? FontWeights.Bold : FontWeights.Normal;
            foreach (var mark in panel.Children.OfType<TextBlock>())
            {
                if (mark.Tag as string == "glyph")
                {
                    mark.Text = TextChannelGlyph(name);
                }
                else if (mark.Tag as string == "unread")
                {
                    mark.Text = mentions.ToString();
                    // The mention badge is hidden at zero rather than showing "0".
                    mark.Visibility = mentions > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }

    private void ApplyVoiceLock(Button row)
    {
        if (row.Tag is not string name || row.Content is not Panel panel)
        {
            return;
        }

        foreach (var mark in panel.Children.OfType<TextBlock>().Where(t => t.Tag as string == "lock"))
        {
            mark.Visibility = IsPrivateChannel("voice", name) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // -------- Who can see, speak and post in a channel (manage channels) -------

    private void ShowChannelAccessSettings(string kind, string channel)
    {
        var available = ServerHasPrivateChannels && Can("ManageChannels");
        ChannelAccessSection.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (!available)
        {
            return;
        }

        _channelAccess.TryGetValue(AccessKey(kind, channel), out var rule);
        var roles = CurrentRoles;

        // While this flag is set, ChannelAccessCheck_Changed ignores the IsChecked changes made
        // below, so filling never auto-ticks your role.
        _fillingChannelAccess = true;
        // Checked whenever the rule has a view list, even an empty one.
        ChannelPrivateCheck.IsChecked = rule?.ViewRoles is not null;
        FillRoleChecks(ChannelViewRolesPanel, roles, rule?.ViewRoles);
        ChannelReadOnlyCheck.IsChecked = rule?.PostRoles is not null;
        FillRoleChecks(ChannelPostRolesPanel, roles, rule?.PostRoles);
        // A voice channel has no messages to be read-only over.
        ChannelReadOnlyArea.Visibility = kind == "voice" ? Visibility.Collapsed : Visibility.Visible;
        // The flag is cleared before the panels are refreshed, and stays set if filling throws.
        _fillingChannelAccess = false;
        RefreshChannelAccessPanels();
    }

    private static void FillRoleChecks(Panel panel, List<RoleInfo> roles, List<string>? ticked)
    {
        panel.Children.Clear();
        foreach (var role in roles)
        {
            panel.Children.Add(new CheckBox
            {
                Tag = role.Id,
                IsChecked = ticked?.Contains(role.Id) == true,
                FontSize = 14,
                Margin = new Thickness(0, 3, 0, 0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Ellipse { Width = 9, Height = 9, Fill = role.ColorBrush, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = role.Name, Foreground = MediaBrushes.White, VerticalAlignment = VerticalAlignment.Center }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Boxes whose Tag is not a role id are skipped.
    /// </summary>
    private static List<string> TickedRoles(Panel panel) =>
        panel.Children.OfType<CheckBox>().Where(b => b.IsChecked == true && b.Tag is string).Select(b => (string)b.Tag).ToList();

    private void ChannelAccessCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_fillingChannelAccess)
        {
            return;
        }

        // Turning on "only these roles can see it" without ticking any starts
        // with your own role ticked, unless you are the owner.
        if (sender == ChannelPrivateCheck
            && ChannelPrivateCheck.IsChecked == true
            && TickedRoles(ChannelViewRolesPanel).Count == 0
            && MyRoleId != OwnerRoleId)
        {
            foreach (var box in ChannelViewRolesPanel.Children.OfType<CheckBox>())
            {
                if (box.Tag as string == MyRoleId)
                {
                    box.IsChecked = true;
                }
            }
        }

        RefreshChannelAccessPanels();
    }

    private void RefreshChannelAccessPanels()
    {
        ChannelViewRolesPanel.Visibility = ChannelPrivateCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ChannelPostRolesPanel.Visibility = ChannelReadOnlyCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The rule to save with the rest of the channel settings, or null to leave
    /// the channel as it is
    /// (including when the access section isn't shown at all).
    /// </summary>
    private ChannelAccessRule? ChannelAccessToSave(string kind, string channel)
    {
        // A hidden section means no access change, not "make it public".
        if (ChannelAccessSection.Visibility != Visibility.Visible)
        {
            return null;
        }

        var chosen = new ChannelAccessRule
        {
            ViewRoles = ChannelPrivateCheck.IsChecked == true ? TickedRoles(ChannelViewRolesPanel) : null,
            PostRoles = kind == "text" && ChannelReadOnlyCheck.IsChecked == true ? TickedRoles(ChannelPostRolesPanel) : null
        };

        _channelAccess.TryGetValue(AccessKey(kind, channel), out var stored);

        // When SameItems reports both lists match the stored rule, null is returned so an
        // unchanged channel is not sent again.
        return SameItems(chosen.ViewRoles, stored?.ViewRoles) && SameItems(chosen.PostRoles, stored?.PostRoles)
            ? null
            : chosen;
    }

    // -------- New server box: pick an icon, then crop it -----------------

    private void NewServerIcon_Click(object sender, MouseButtonEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a server icon",
            Filter = ImageFileFilter
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The create box closes only once a file is picked; cancelling the dialog leaves it open.
        CreateServerOverlay.Visibility = Visibility.Collapsed;
        ShowCropOverlay(dialog.FileName, CropTarget.NewServerIcon);
    }

    private void YourAvatar_Click(object sender, MouseButtonEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose your avatar image",
            Filter = ImageFileFilter
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        ShowCropOverlay(dialog.FileName, CropTarget.Avatar);
    }

    private void ShowCropOverlay(string sourceImagePath, CropTarget target)
    {
        _cropTarget = target;
        ConfigureCropViewportForTarget(target);

        _cropSourceBitmap = new System.Windows.Media.Imaging.BitmapImage();
        _cropSourceBitmap.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the image file is not held open
        // afterwards.
        _cropSourceBitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        _cropSourceBitmap.UriSource = new Uri(sourceImagePath);
        _cropSourceBitmap.EndInit();

        AvatarCropImage.Source = _cropSourceBitmap;
        // Each new image starts unzoomed.
        CropZoomSlider.Value = 1;
        AvatarCropOverlay.Visibility = Visibility.Visible;
        // Placement waits until Loaded priority, after the overlay has been laid out and its sizes
        // are known.
        Dispatcher.BeginInvoke(new Action(InitializeCropImagePlacement), System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
