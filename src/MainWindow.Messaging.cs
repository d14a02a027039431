using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow
{
    private void ShowReactions(ChatMessage message)
    {
        // Maps member key to username. Empty keys are left out, and when a key appears twice the
        // first entry wins.
        Dictionary<string, string> names = _roster.Where(r => r.Key.Length > 0)
            .GroupBy(r => r.Key).ToDictionary(g => g.Key, g => g.First().Username);
        // Reactions with nobody left on them are dropped. Keys not found on the roster show as
        // "someone".
        message.Extras.SetReactions((message.Reactions ?? new List<ReactionPayload>()).Where(r => r.Keys.Count > 0)
            .Select(r => new ReactionView
            {
                Emoji = r.Emoji,
                Count = r.Keys.Count,
                Mine = _myMemberKey is not null && r.Keys.Contains(_myMemberKey),
                Tip = WhoReacted(r.Emoji, r.Keys.Select(k => k == _myMemberKey ? "You" : names.GetValueOrDefault(k, "someone")))
            }));
    }

    private void RefreshAllReactions()
    {
        foreach (ChatMessage message in _allMessages)
        {
            // Messages without reactions are skipped, so their display is left as it is.
            if (message.Reactions is { Count: > 0 })
            {
                ShowReactions(message);
            }
        }
    }

    private void ShowDmExtras(DirectMessageInfo message, string theirName)
    {
        DmReplyPayload? reply = message.ReplyTo;
        if (reply != null)
        {
            message.Extras.SetReply(reply.FromUserId == _userId ? "You" : reply.Author, reply.Text, reply.Picture);
        }

        message.Extras.SetForward(message.Forwarded);
        // In a direct message anyone who isn't you is the other person, so every other reactor
        // shows under their name.
        message.Extras.SetReactions((message.Reactions ?? new List<DmReactionPayload>()).Where(r => r.UserIds.Count > 0)
            .Select(r => new ReactionView
            {
                Emoji = r.Emoji,
                Count = r.UserIds.Count,
                Mine = r.UserIds.Contains(_userId),
                Tip = WhoReacted(r.Emoji, r.UserIds.Select(id => id == _userId ? "You" : theirName))
            }));
    }

    private static string WhoReacted(string emoji, IEnumerable<string> who)
    {
        List<string> names = who.ToList();
        // Names up to eight, then a count: ten reactors read as eight names "and 2 more".
        string text = string.Join(", ", names.Take(8));
        if (names.Count > 8)
        {
            text += $" and {names.Count - 8} more";
        }

        return $"{text} reacted with {emoji}";
    }

    /// <summary>The server sent the message's reaction list again - somebody reacted, or took their reaction back.</summary>
    private void OnMessageReactionsChanged(string channel, MessageReactionsPayload payload, int generation)
    {
        // Runs on the UI thread. An answer from an older connection (a different generation) is
        // dropped, and so is one for a message no longer found.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (generation != _chatClient.CurrentGeneration || FindMessage(channel, payload.Seq) is not { } message)
            {
                return;
            }

            message.Reactions = payload.Reactions;
            ShowReactions(message);
        }));
    }

    /// <summary>The channel or direct message a control belongs to: its own DataContext (a menu item in a row's menu has the row's),
    /// or else that of the row it sits in.</summary>
    private static object? MessageItemOf(object sender)
    {
        DependencyObject? current = sender as DependencyObject;
        while (current != null)
        {
            if (current is FrameworkElement { DataContext: ChatMessage or DirectMessageInfo } element)
            {
                return element.DataContext;
            }

            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>A quick-pick emoji right above someone's message.</summary>
    private void QuickReaction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: QuickReaction quick } && MessageItemOf(sender) is { } message)
        {
            _ = ReactAsync(message, quick.Emoji);
        }
    }

    /// <summary>Tapping an existing reaction pill adds, or, if it's yours already, takes back, your own.</summary>
    private void ReactionPill_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ReactionView reaction } && MessageItemOf(sender) is { } message)
        {
            // Handled so the click doesn't also reach the message row.
            e.Handled = true;
            _ = ReactAsync(message, reaction.Emoji);
        }
    }

    /// <summary>The message's [+] button: open the emoji picker for that message.</summary>
    private void AddReaction_Click(object sender, RoutedEventArgs e)
    {
        if (MessageItemOf(sender) is not { } message)
        {
            return;
        }

        _reactionTarget = message;
        ReactionEmojiBox.Text = "";
        // The picker opens beside the message's row, or beside the button when the row has no
        // container.
        UIElement? row = message is ChatMessage
            ? MessagesList.ItemContainerGenerator.ContainerFromItem(message) as UIElement
            : DmMessagesList.ItemContainerGenerator.ContainerFromItem(message) as UIElement;
        OpenEmojiPicker(ReactionEmojiBox, row ?? sender as UIElement);
    }

    /// <summary>Type an emoji in the picker's hidden box and it reacts with it to the message we aimed it at.</summary>
    private void ReactionEmojiBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Clearing the box below fires this handler again, and that call stops at the empty-text
        // check.
        string text = ReactionEmojiBox.Text.Trim();
        if (text.Length == 0 || _reactionTarget is null)
        {
            return;
        }

        // Takes the last piece whose Item2 isn't null. When there is none, the typed text is used
        // as it stands. Anything longer than 32 characters is not sent.
        string? emoji = EmojiCatalog.Instance.Split(text).LastOrDefault(p => p.Item2 is not null).Item1;
        if (string.IsNullOrEmpty(emoji))
        {
            emoji = text;
        }

        ReactionEmojiBox.Text = "";
        if (emoji.Length <= 32)
        {
            _ = ReactAsync(_reactionTarget, emoji);
        }
    }

    /// <summary>Reacts, or takes the reaction back, with whatever emoji the viewer asks for, in a channel or a direct message.
    /// The server knows whether the emoji is already on the message, so this is the same call either way and never two different ones to get wrong.</summary>
    private async Task ReactAsync(object message, string emoji)
    {
        // Recorded as recent before the checks below, so it counts even when no reaction is sent.
        NoteRecentEmoji(emoji);
        if (message is ChatMessage channelMessage)
        {
            // Only a message that reached the server (seq above zero) can take a reaction, and
            // only while connected.
            if (!_chatClient.IsConnected || channelMessage.Seq <= 0)
            {
                return;
            }

            await _chatClient.ReactAsync(channelMessage.Channel, channelMessage.Seq, emoji);
        }
        else if (message is DirectMessageInfo dm)
        {
            if (string.IsNullOrEmpty(_userId) || _currentDmUsername is null || dm.Id.Length == 0)
            {
                return;
            }

            var withUsername = _currentDmUsername;
            try
            {
                (bool ok, string? error, _) = await _account.AskAsync(c => c.ReactDmAsync(_userId, withUsername, dm.Id, emoji));
                if (!ok)
                {
                    DmStatusText.Text = error;
                    return;
                }

                // Clearing the signature forces a rebuild even if nothing else changed. It also
                // counts as a first show, so the list scrolls to the bottom.
                _dmShownSignature = null;
                await RefreshDmMessagesAsync();
            }
            catch (Exception ex)
            {
                DmStatusText.Text = "Couldn't react: " + ex.Message;
            }
        }
    }

    /// <summary>The hover bar's quick reactions: the three emoji used last (the usual ones until there are three), oldest first.</summary>
    private void InitializeMessageBar()
    {
        QuickReactions.Clear();
        // Recent emoji first, padded with the defaults and with no repeats, cut to the default
        // count, then reversed. Recents A, B and defaults X, Y, Z give A, B, X, shown as X, B, A.
        foreach (string emoji in _settings.RecentEmojis.Concat(DefaultQuickReactions).Distinct().Take(DefaultQuickReactions.Length).Reverse())
        {
            QuickReactions.Add(new QuickReaction { Emoji = emoji });
        }
    }

    /// <summary>Puts the emoji first among the recently used ones, and the quick reactions follow.</summary>
    private void NoteRecentEmoji(string emoji)
    {
        // Removed first so the emoji is listed only once, then trimmed to MostRecentKept.
        _settings.RecentEmojis.Remove(emoji);
        _settings.RecentEmojis.Insert(0, emoji);
        if (_settings.RecentEmojis.Count > MostRecentKept)
        {
            _settings.RecentEmojis.RemoveRange(MostRecentKept, _settings.RecentEmojis.Count - MostRecentKept);
        }

        SaveSettings();
        InitializeMessageBar();
    }

    /// <summary>The hover button turns into a reply: the next message you send is the reply.</summary>
    private void ReplyToMessage_Click(object sender, RoutedEventArgs e)
    {
        if (MessageItemOf(sender) is ChatMessage channelMessage)
        {
            _replyingTo = channelMessage;
            ReplyBarText.Text = "Replying to " + channelMessage.User;
            ReplyBar.Visibility = Visibility.Visible;
            MessageTextBox.Focus();
        }
        else if (MessageItemOf(sender) is DirectMessageInfo dm)
        {
            _dmReplyingTo = dm;
            DmReplyBarText.Text = "Replying to " + (dm.IsMine ? "yourself" : dm.FromDisplayName);
            DmReplyBar.Visibility = Visibility.Visible;
            DmMessageTextBox.Focus();
        }
    }

    private void CancelReply_Click(object sender, RoutedEventArgs e) => CancelReply();

    private void CancelDmReply_Click(object sender, RoutedEventArgs e) => CancelDmReply();

    private void CancelReply()
    {
        _replyingTo = null;
        ReplyBar.Visibility = Visibility.Collapsed;
    }

    private void CancelDmReply()
    {
        _dmReplyingTo = null;
        DmReplyBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>The seq of the message being replied to, if it's in the channel being written in. Taking the reply clears the reply bar,
    /// so it only goes with the next message sent.</summary>
    private long? TakeReplySeq()
    {
        ChatMessage? replying = _replyingTo;
        // The bar is cleared even when the reply is dropped. A reply to a message in another
        // channel, or one not yet given a seq, is not sent.
        CancelReply();
        if (replying is not { Seq: > 0 } || !string.Equals(replying.Channel, _currentTextChannel, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return replying.Seq;
    }

    /// <summary>The id of the direct message being replied to, if it's still shown. Clears the bar like <see cref="TakeReplySeq"/> does.</summary>
    private string? TakeDmReplyId()
    {
        DirectMessageInfo? replying = _dmReplyingTo;
        CancelDmReply();
        // A reply is kept only if that message is still in the displayed list.
        return replying is null || !_displayedDmMessages.Contains(replying) ? null : replying.Id;
    }

    /// <summary>Clicking the quote above a reply jumps to the message it quotes, if it's on screen.</summary>
    private void ReplyHeader_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (MessageItemOf(sender) is ChatMessage { ReplyTo: { } seq })
        {
            ChatMessage? target = _displayedMessages.FirstOrDefault(x => x.Seq == seq);
            if (target is not null && MessagesList.ItemContainerGenerator.ContainerFromItem(target) is FrameworkElement row)
            {
                row.BringIntoView();
            }
        }
        else if (MessageItemOf(sender) is DirectMessageInfo { ReplyTo.Id: { } id })
        {
            DirectMessageInfo? target = _displayedDmMessages.FirstOrDefault(x => x.Id == id);
            if (target is not null && DmMessagesList.ItemContainerGenerator.ContainerFromItem(target) is FrameworkElement row)
            {
                row.BringIntoView();
            }
        }
    }

    /// <summary>The hover [...] button: a small menu of things you can do with a message.</summary>
    private void MessageMore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || MessageItemOf(sender) is not { } item)
        {
            return;
        }

        string text = item is ChatMessage message ? message.Text : item is DirectMessageInfo dm ? dm.Text : "";
        var copyItem = new MenuItem
        {
            Header = "Copy Text",
            IsEnabled = !string.IsNullOrEmpty(text)
        };
        copyItem.Click += (_, _) =>
        {
            try
            {
                // The clipboard can be held by another program, and then SetText throws; the copy
                // is simply lost.
                Clipboard.SetText(text);
            }
            catch
            {
            }
        };

        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(copyItem);
        menu.IsOpen = true;
    }

    private async void ForwardMessage_Click(object sender, RoutedEventArgs e)
    {
        if (MessageItemOf(sender) is not { } message || string.IsNullOrEmpty(_userId))
        {
            return;
        }

        // A message in a channel only exists on the main service, so a second copy of it is only made there.
        if (message is ChatMessage && CurrentServerId().Length == 0)
        {
            MessageBox.Show("Messages can only be forwarded from servers on the MIVOVO service.", "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Held until the overlay closes or a forward finishes; ForwardToAsync reads it.
        _forwarding = message;
        (string text, bool hasPicture) = message is ChatMessage cm ? (cm.Text, cm.Image is not null)
            : message is DirectMessageInfo dm ? (dm.Text, dm.Image is not null) : ("", false);

        // A GIF's text is web addresses the sender didn't write, so the preview describes the GIF instead of showing its link.
        string preview = KlipyMedia.Describe(text) ?? text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (preview.Length > 160)
        {
            // Cut to 160 characters, with an ellipsis.
            preview = preview[..160] + "…";
        }
        if (hasPicture)
        {
            preview = (preview.Length > 0 ? preview + "  " : "") + "🖼 Picture";
        }
        EmojiText.SetLabel(ForwardPreviewText, preview);
        ForwardSearchBox.Text = "";
        ForwardStatusText.Text = "Loading...";
        ForwardStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x8D, 0x94, 0xA3));

        // Filled once with no servers, so friends show while the servers load, and again once they
        // arrive or fail.
        _forwardTargets = null;
        FillForwardTargets();
        ForwardOverlay.Visibility = Visibility.Visible;
        ForwardSearchBox.Focus();

        try
        {
            _forwardTargets = await _account.AskAsync(c => c.GetForwardTargetsAsync(_userId));
            ForwardStatusText.Text = "";
        }
        catch (Exception ex)
        {
            ForwardStatusText.Text = "Couldn't get your servers: " + ex.Message;
        }

        FillForwardTargets();
    }

    private void ForwardSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        FillForwardTargets();
    }

    /// <summary>Rebuilds the forward window's list: your friends first, then each server and its channels.</summary>
    private void FillForwardTargets()
    {
        ForwardTargetsPanel.Children.Clear();
        var search = ForwardSearchBox.Text.Trim();

        List<FriendInfo> friends = _friends.Where(f => Match(search, f.DisplayName, f.Username))
            .OrderBy(f => string.IsNullOrEmpty(f.DisplayName) ? f.Username : f.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (friends.Count > 0)
        {
            AddForwardHeading("FRIENDS");
            foreach (FriendInfo friend in friends)
            {
                var name = string.IsNullOrEmpty(friend.DisplayName) ? friend.Username : friend.DisplayName;
                var username = friend.Username;
                AddForwardTarget("@ " + name, () => ForwardToAsync(null, null, username, name));
            }
        }

        if (_forwardTargets is null)
        {
            return;
        }

        var current = CurrentServerId();
        // Servers with no id are listed first.
        foreach (ForwardTargetServer server in _forwardTargets.Servers.OrderBy(s => string.IsNullOrEmpty(s.ServerId) ? 0 : 1))
        {
            // The channel the message came from, on the current server, is left out.
            List<string> channels = server.Channels.Where(c =>
                    !HasServicePrefix(c) // talking to Mivovo itself isn't a place to send a message from somewhere else
                    && Match(search, server.Name, c)
                    && !(server.ServerId == current && string.Equals(c, (_forwarding as ChatMessage)?.Channel, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (channels.Count == 0)
            {
                continue;
            }

            AddForwardHeading(server.Name.ToUpperInvariant());
            foreach (var channel in channels)
            {
                var serverId = server.ServerId;
                var label = "#" + channel;
                AddForwardTarget(label, () => ForwardToAsync(serverId, channel, null, label));
            }
        }

        if (ForwardTargetsPanel.Children.Count == 0)
        {
            ForwardTargetsPanel.Children.Add(new TextBlock
            {
                Text = search.Length > 0 ? "Nothing matches that." : "Nowhere to forward to yet.",
                Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
                FontSize = 13,
                Margin = new Thickness(2, 4, 0, 0)
            });
        }
    }

    /// <summary>Nothing searched for, or either text holds what was.</summary>
    private static bool Match(string search, string first, string second)
    {
        // An empty search matches everything.
        return search.Length == 0
               || first.Contains(search, StringComparison.CurrentCultureIgnoreCase)
               || second.Contains(search, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>A channel for talking to MIVOVO itself: its name starts with MIVOVO's own key.</summary>
    private static bool HasServicePrefix(string channel)
    {
        return channel.StartsWith(MivovoKey + ":", StringComparison.OrdinalIgnoreCase);
    }

    private void AddForwardHeading(string text)
    {
        var heading = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0x8D, 0x94, 0xA3)),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(2, ForwardTargetsPanel.Children.Count == 0 ? 0 : 12, 0, 4)
        };
        EmojiText.SetLabel(heading, text);
        ForwardTargetsPanel.Children.Add(heading);
    }

    private void AddForwardTarget(string label, Func<Task> forward)
    {
        var name = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        EmojiText.SetLabel(name, label);
        var send = new TextBlock
        {
            Text = "Send",
            Foreground = new SolidColorBrush(Color.FromRgb(0x8E, 0xA1, 0xFF)),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        };

        var row = new DockPanel { LastChildFill = true };
        // "Send" is docked right and added first; the name is added last, so LastChildFill gives
        // it the remaining width and it trims there.
        DockPanel.SetDock(send, Dock.Right);
        row.Children.Add(send);
        row.Children.Add(name);

        var normal = new SolidColorBrush(Color.FromRgb(0x22, 0x27, 0x33));
        var hover = new SolidColorBrush(Color.FromRgb(0x2E, 0x33, 0x40));
        var card = new Border
        {
            Background = normal,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 4),
            Cursor = Cursors.Hand,
            Child = row
        };
        card.MouseEnter += (_, _) => card.Background = hover;
        card.MouseLeave += (_, _) => card.Background = normal;
        card.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            await forward();
        };

        ForwardTargetsPanel.Children.Add(card);
    }

    /// <summary>Sends the held message to one place. Exactly one of the destination arguments is set.</summary>
    private async Task ForwardToAsync(string? toServerId, string? toChannel, string? toUsername, string whereText)
    {
        // Read once, so a forward started later doesn't change what this call sends.
        Object? message = _forwarding;
        if (message is null || string.IsNullOrEmpty(_userId))
        {
            return;
        }

        string? fromServerId = null, fromChannel = null, fromDmWith = null, fromDmId = null;
        long fromSeq = 0;
        if (message is ChatMessage cm)
        {
            fromServerId = CurrentServerId();
            fromChannel = cm.Channel;
            fromSeq = cm.Seq;
        }
        else if (message is DirectMessageInfo dm)
        {
            fromDmWith = _currentDmUsername;
            fromDmId = dm.Id;
        }

        ForwardStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x8D, 0x94, 0xA3));
        ForwardStatusText.Text = "Forwarding...";

        try
        {
            (bool ok, string? error, _) = await _account.AskAsync(c => c.ForwardMessageAsync(_userId, fromServerId, fromChannel, fromSeq,
                fromDmWith, fromDmId, toServerId, toChannel, toUsername));
            if (!ok)
            {
                ForwardStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75));
                ForwardStatusText.Text = error;
                return;
            }

            ForwardStatusText.Foreground = Brushes.LightGreen;
            ForwardStatusText.Text = "Forwarded to " + whereText + ".";

            // A forward into the conversation that's open shows up there straight away.
            if (toUsername is not null && string.Equals(toUsername, _currentDmUsername, StringComparison.OrdinalIgnoreCase))
            {
                await RefreshDmMessagesAsync();
            }

            _ = RefreshDmConversationsAsync();
            // Leaves the success line up briefly before the overlay closes.
            await Task.Delay(700);
            if (_forwarding == message) // not forwarded again or closed in the meantime
            {
                CloseForward();
            }
        }
        catch (Exception ex)
        {
            ForwardStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75));
            ForwardStatusText.Text = "Couldn't forward it: " + ex.Message;
        }
    }

    private void CloseForward()
    {
        _forwarding = null;
        ForwardOverlay.Visibility = Visibility.Collapsed;
    }

    private void CloseForward_Click(object sender, RoutedEventArgs e) => CloseForward();

    private void ForwardOverlay_BackgroundClick(object sender, MouseButtonEventArgs e) => CloseForward();

    /// <summary>Clicking the window itself shouldn't count as a click on the dimmed background behind it.</summary>
    private void ForwardDialog_Click(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void InitializeMessageSounds()
    {
        SoundForDirectMessagesCheckBox.IsChecked = _settings.SoundForDirectMessages;
        SoundForChannelMessagesCheckBox.IsChecked = _settings.SoundForChannelMessages;
    }

    private void MessageSoundSetting_Click(object sender, RoutedEventArgs e)
    {
        _settings.SoundForDirectMessages = SoundForDirectMessagesCheckBox.IsChecked == true;
        _settings.SoundForChannelMessages = SoundForChannelMessagesCheckBox.IsChecked == true;
        SaveSettings();
    }

    /// <summary>Listening to the sound while choosing whether to have it.</summary>
    private void PlayMessageSound_Click(object sender, RoutedEventArgs e)
    {
        SoundEffects.PlayMessagePreview(_audioClient.OutputDeviceNumber);
    }

    /// <summary>Plays the channel message sound when it's turned on. Your own messages back from the server, messages that mention you, and
    /// anything arriving while you're already looking at that channel stay quiet.</summary>
    private void MaybePlayChannelMessageSound(ChatMessage message, bool looking)
    {
        if (!_settings.SoundForChannelMessages || looking || message.MentionsMe || IsMine(message)
            || string.Equals(message.User, _chatClient.Username, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SoundEffects.PlayMessage(_audioClient.OutputDeviceNumber);
    }

    /// <summary>Goes through a roster looking for somebody else's message newer than the last one we knew about. The first roster after somebody
    /// logs in only records where things stand; every roster after that plays one sound if anything arrived - not one per conversation - unless
    /// it arrived in the conversation already open in the active, unminimized window - and flashes the taskbar button while the window
    /// isn't active.</summary>
    private void CheckForNewDirectMessages(IEnumerable<DmConversationInfo> conversations)
    {
        // The first roster only records times: nothing is new while learning.
        bool learning = _dmLastSeenFromThem is null;
        _dmLastSeenFromThem ??= new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        var anythingNew = false;
        foreach (DmConversationInfo conversation in conversations)
        {
            // Conversations where you wrote last are skipped and their times are left unrecorded.
            // A time no later than the one recorded isn't new.
            if (conversation.LastMessageFromMe
                || _dmLastSeenFromThem.TryGetValue(conversation.Username, out DateTime seen) && conversation.LastMessageAtUtc <= seen)
            {
                continue;
            }

            _dmLastSeenFromThem[conversation.Username] = conversation.LastMessageAtUtc;
            // The time is recorded even when the message stays quiet, so it isn't announced on a
            // later roster.
            if (!learning && (!IsOpenDmConversation(conversation) || !IsActive || WindowState == System.Windows.WindowState.Minimized))
            {
                anythingNew = true;
            }
        }

        if (anythingNew && _settings.SoundForDirectMessages)
        {
            SoundEffects.PlayMessage(_audioClient.OutputDeviceNumber);
        }

        // The flash doesn't depend on the sound setting.
        if (anythingNew && !IsActive)
        {
            FlashTaskbar();
        }
    }
}
