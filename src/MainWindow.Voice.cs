/*
 * Keeps the voice side of the main window in step with the servers. Voice state arrives from the
 * chat connection and is merged into per-channel sidebar rows and the participant tiles on the
 * voice page, with join, leave and sharing sounds played by comparing the old state with the new.
 * Avatars are decoded once, cached, and redrawn in batches. To keep a call going while you look at
 * another server, a second voice-only connection (the keeper) takes your seat, and while it holds
 * it, its events drive the voice page instead of the main connection's. TakeVoiceBackAsync or
 * EndAwayVoiceAsync later hands the seat back or drops it. Handlers raised by connections post
 * their work to the Dispatcher before touching window state such as _currentVoiceChannel,
 * _voiceKeeper and _lastVoiceParticipants.
 */
using Mivovo;
using Mivovo.Models;
using Mivovo.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Velopack;

namespace Mivovo;

public partial class MainWindow : Window
{
    private void VoiceBar_Click(object sender, MouseButtonEventArgs e)
    {
        // The voice bar only opens the voice page while you are in a channel; otherwise the click
        // does nothing.
        if (_currentVoiceChannel == null) return;
        ShowOnlyView(VoiceView);
    }
    private void OnVoiceStateReceived(Dictionary<string, List<VoiceParticipant>> state)
    {
        Dispatcher.BeginInvoke(() =>
        {
            Mivovo.Services.FreezeWatch.Step("showing who's in voice (voice_state)");
            // The sidebar and server-wide voice display are updated before the early returns
            // below, so they stay current even when you are in no channel.
            ApplyVoiceStateToSidebar(state);
            ShowCurrentServerVoice(state);
            if (_currentVoiceChannel == null) return;
            // While the call is held on another server, the tiles come from the keeper's state, so
            // this server's state must not overwrite them.
            if (VoiceIsAway) return;

            // A channel missing from the state leaves participants null, which becomes an empty
            // list and clears the tiles.
            state.TryGetValue(_currentVoiceChannel, out var participants);
            _lastVoiceParticipants = participants ?? new List<VoiceParticipant>();
            RebuildVoiceParticipants(_lastVoiceParticipants);
            RefreshShareButtons();
        });
    }
    private void OnAvatarReceived(string username, string avatarBase64)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(avatarBase64)) return;
        // Decoding happens on the calling thread before the Dispatcher is involved; the bitmap is
        // frozen, so it can be handed to the UI thread.
        if (!TryDecodeAvatar(avatarBase64, out var bitmap)) return;

        Dispatcher.BeginInvoke(() =>
        {
            _remoteAvatars[username] = bitmap;
            ScheduleAvatarRedraw();
        });
    }

    /// <summary>
    /// Coalesces bursts of avatar arrivals into one redraw at Background priority. The flag is
    /// cleared at the start of the queued work, so an avatar that arrives during the redraw
    /// schedules another one.
    /// </summary>
    private void ScheduleAvatarRedraw()
    {
        if (_avatarRedrawPending) return;
        _avatarRedrawPending = true;
        Dispatcher.InvokeAsync(() =>
        {
            _avatarRedrawPending = false;
            if (_currentVoiceChannel != null)
                RebuildVoiceParticipants(_lastVoiceParticipants);
            RebuildMembersList();
            RefreshVoiceSidebar();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The shared cache is keyed by the whole base64 string and locked only around lookup and
    /// store, not around decoding, so two callers can decode the same string; the later store
    /// replaces the earlier one.
    /// </summary>
    private static bool TryDecodeAvatar(string avatarBase64, out System.Windows.Media.Imaging.BitmapImage bitmap)
    {
        lock (DecodedAvatars)
        {
            if (DecodedAvatars.TryGetValue(avatarBase64, out var cached))
            {
                bitmap = cached;
                return true;
            }
        }

        bitmap = new System.Windows.Media.Imaging.BitmapImage();
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(avatarBase64));
            bitmap.BeginInit();
            // OnLoad makes the image read fully at EndInit, so the stream can be disposed when the
            // using scope ends.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decoding at a fixed width keeps cached bitmaps small whatever size the sender used.
            bitmap.DecodePixelWidth = ModuleIconCanvas;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            // Freezing makes the bitmap usable from the UI thread even though it was built on
            // another one.
            bitmap.Freeze();

            lock (DecodedAvatars)
            {

                // Rather than evicting single entries, the cache is emptied once it holds more
                // than 300, so it peaks at 301 entries and then starts again from one.
                if (DecodedAvatars.Count > 300) DecodedAvatars.Clear();
                DecodedAvatars[avatarBase64] = bitmap;
            }
            return true;
        }
        catch
        {
            // Bad base64 or an undecodable image gives false, and nothing is cached, so the same
            // string is tried again next time.
            return false;
        }
    }
    /// <summary>
    /// Rebuilds every tile from scratch rather than patching. Here "you" needs a live connection
    /// and an exact, case-sensitive name match; TryResolveAvatarBrush compares names ignoring case.
    /// </summary>
    private void RebuildVoiceParticipants(List<VoiceParticipant> participants)
    {
        _voiceParticipants.Clear();
        foreach (var p in participants)
        {
            bool isYou = _chatClient.IsConnected && p.User == _chatClient.Username;
            _voiceParticipants.Add(WithStream(BuildTile(p.User, p.Color, isYou), p, _currentVoiceChannel));
        }
        WatchWhenJoined();
    }
    /// <summary>
    /// Shows a single tile for yourself from the saved name and colour, with no server state
    /// needed.
    /// </summary>
    private void ShowLocalOnlyVoiceTile()
    {
        _voiceParticipants.Clear();
        _voiceParticipants.Add(BuildTile(_settings.Username, _settings.NameColor, true));
    }
    /// <summary>
    /// The colour serves as both name and avatar brush until a picture is found. Your own picture
    /// comes from settings, and everyone else's from the received avatars. When a picture is used,
    /// InitialVisibility is collapsed.
    /// </summary>
    private VoiceParticipantView BuildTile(string name, string colorHex, bool isYou)
    {
        var colorBrush = SafeBrush(colorHex);
        var view = new VoiceParticipantView
        {
            Name = name,
            NameBrush = colorBrush,
            AvatarBrush = colorBrush,
            IsYou = isYou
        };

        if (isYou)
        {
            view.StatusText = YourVoiceStatusText();
            if (_settings.AvatarImagePath != null && TryLoadImage(_settings.AvatarImagePath, out var avatar))
            {
                view.AvatarBrush = new System.Windows.Media.ImageBrush(avatar) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                view.InitialVisibility = Visibility.Collapsed;
            }
        }
        else if (_remoteAvatars.TryGetValue(name, out var source))
        {
            view.AvatarBrush = new System.Windows.Media.ImageBrush(source) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            view.InitialVisibility = Visibility.Collapsed;
        }

        // Per-person listen settings apply only to other people's tiles.
        if (!isYou) ApplyListenSettings(view);

        return view;
    }
    /// <summary>
    /// Your own saved picture is tried first, with a case-insensitive name match. The received
    /// avatars are tried next, including under your own name when your file won't load. Otherwise
    /// the brush is gray and the result is false.
    /// </summary>
    private bool TryResolveAvatarBrush(string username, out Brush brush)
    {
        bool isMe = _chatClient.IsConnected && string.Equals(username, _chatClient.Username, StringComparison.OrdinalIgnoreCase);
        if (isMe && _settings.AvatarImagePath != null && TryLoadImage(_settings.AvatarImagePath, out var avatar))
        {
            brush = new System.Windows.Media.ImageBrush(avatar) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            return true;
        }
        if (_remoteAvatars.TryGetValue(username, out var source))
        {
            brush = new System.Windows.Media.ImageBrush(source) { Stretch = System.Windows.Media.Stretch.UniformToFill };
            return true;
        }
        brush = System.Windows.Media.Brushes.Gray;
        return false;
    }
    /// <summary>
    /// Anything the converter rejects, or a null result, falls back to gray instead of throwing.
    /// </summary>
    private static Brush SafeBrush(string hex)
    {
        try
        {
            return (Brush?)new BrushConverter().ConvertFromString(hex) ?? Brushes.Gray;
        }
        catch
        {
            return Brushes.Gray;
        }
    }
    private void SetYourStatusText(string text)
    {
        int index = -1;
        for (int i = 0; i < _voiceParticipants.Count; i++)
        {
            if (_voiceParticipants[i].IsYou) { index = i; break; }
        }
        if (index < 0) return;

        var item = _voiceParticipants[index];
        // Unchanged text returns early, sparing the list a needless replace.
        if (item.StatusText == text) return;
        item.StatusText = text; 
        // Writing the item back raises a replace notification on the collection, so bound views
        // redraw the tile. It also carries the change back if the item type is a value type.
        _voiceParticipants[index] = item;
    }
    /// <summary>
    /// Your tile is rebuilt from current settings (name, colour, picture) rather than edited. The
    /// sidebar is refreshed even when you are in no channel.
    /// </summary>
    private void RefreshYourTileAppearance()
    {
        RefreshVoiceSidebar();
        if (_currentVoiceChannel == null) return;
        int index = -1;
        for (int i = 0; i < _voiceParticipants.Count; i++)
        {
            if (_voiceParticipants[i].IsYou) { index = i; break; }
        }
        if (index < 0) return;
        _voiceParticipants[index] = BuildTile(_settings.Username, _settings.NameColor, true);
    }
    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        // The flag, the audio client and the button label are changed together, so they cannot
        // drift apart.
        _muted = !_muted;
        _audioClient.Muted = _muted;
        MuteButton.Content = _muted ? "🎤  Unmute" : "🎤  Mute";
        SetYourStatusText(YourVoiceStatusText());
        RefreshVoiceBar();
    }
    private void Deafen_Click(object sender, RoutedEventArgs e)
    {
        _deafened = !_deafened;
        _audioClient.Deafened = _deafened;
        DeafenButton.Content = _deafened ? "🎧  Undeafen" : "🎧  Deafen";
        RefreshUserPanelButtons();
    }
    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        // Read before leaving, so the page switch below only happens if you were looking at the
        // voice page.
        bool wasOnVoicePage = VoiceView.Visibility == Visibility.Visible;
        await LeaveVoiceIfNeededAsync();
        RefreshConnectionText();
        if (wasOnVoicePage) ShowOnlyView(ServerHomeView);
    }

    /// <summary>
    /// Opens a second, voice-only connection to the same server and seats it in your channel, so
    /// the call survives the main connection moving to another server. It returns false, with the
    /// keeper disconnected, if anything fails.
    /// </summary>
    private async Task<bool> HandVoiceToKeeperAsync()
    {
        string? host = _currentHost;
        int port = _currentPort;
        string? channel = _currentVoiceChannel;
        // A handover needs a server, a channel and a user id; without them the caller just leaves
        // voice.
        if (host == null || channel == null || string.IsNullOrEmpty(_userId)) return false;
        // Starts a quiet window so the leave and join the handover itself causes don't play
        // sounds.
        QuietVoiceSoundsForHandover();

        var keeper = new ChatClient { NameColor = _settings.NameColor };
        // Asynchronous continuations keep the code awaiting this from running inline on the thread
        // that raises the event.
        var session = new TaskCompletionSource<(uint sid, byte[] key)>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnSession(uint sid, byte[] key, int generation)
        {
            session.TrySetResult((sid, key));
        }

        keeper.VoiceSessionReceived += OnSession;
        try
        {
            await keeper.ConnectAsync(host, port, _chatClient.Username, _userId, secure: _currentIsCentral, voiceOnly: true);
            // The voice key must arrive within 6 seconds; the TimeoutException lands in the catch
            // below and aborts the handover.
            if (await Task.WhenAny(session.Task, Task.Delay(TimeSpan.FromSeconds(6))) != session.Task)
                throw new TimeoutException("no voice key");
            var (sid, key) = await session.Task;

            // Recorded before the handlers are wired, because they ignore events while
            // _voiceKeeper is null.
            _voiceKeeper = keeper;
            _voiceAwayHost = host;
            _voiceAwayPort = port;
            _voiceAwayName = _settings.ServerName;
            // Seeded from the current tiles, so the keeper's first state doesn't sound a join for
            // people already in the call.
            _keeperLastPeople = new HashSet<string>(_lastVoiceParticipants.Select(p => p.User), StringComparer.OrdinalIgnoreCase);
            _awayServerInVoice = _currentServerInVoice;
            WireKeeper(keeper);

            var seated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            string me = _chatClient.Username;
            void OnKeeperSeated(Dictionary<string, List<VoiceParticipant>> state)
            {
                // Seated means the keeper's state lists you in the channel, matched ignoring case.
                if (state.TryGetValue(channel, out var people) && people.Any(p => string.Equals(p.User, me, StringComparison.OrdinalIgnoreCase)))
                    seated.TrySetResult(true);
            }
            keeper.VoiceStateReceived += OnKeeperSeated;

            var mainOut = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The main connection being reported moved elsewhere also shows the seat has passed to
            // the keeper.
            void OnMovedOffMain(string _, int __) { mainOut.TrySetResult(true); }
            _chatClient.VoiceMovedElsewhere += OnMovedOffMain;

            try
            {
                // Audio switches to the keeper's session key before the keeper joins, so speech
                // carries on under the new seat.
                _audioClient.SetVoiceSession(sid, key);
                await keeper.JoinVoiceChannelAsync(channel);

                // Whichever signal comes first ends the wait. Reaching HandoverWait is not a
                // failure; the handover goes ahead.
                await Task.WhenAny(seated.Task, mainOut.Task, Task.Delay(HandoverWait));
            }
            finally
            {
                // Removed in finally so these one-off handlers never outlive the handover.
                keeper.VoiceStateReceived -= OnKeeperSeated;
                _chatClient.VoiceMovedElsewhere -= OnMovedOffMain;
            }

            // The quiet window is restarted here, after the wait, so it also covers state updates
            // that arrive once the seat has moved.
            QuietVoiceSoundsForHandover();
            StopAllStreams();
            Mivovo.Services.AudioDebugLog.Write(
                $"[Audio] Staying in voice on {_voiceAwayName} ({channel}) while looking at another server");
            return true;
        }
        catch (Exception ex)
        {
            Mivovo.Services.AudioDebugLog.Write(
                "[Audio] Couldn't stay in voice while switching servers (" + ex.Message + ") - leaving it");
            // Only clears the field if it still points at this keeper.
            if (ReferenceEquals(_voiceKeeper, keeper))
            {
                UnwireKeeper(keeper);
                _voiceKeeper = null;
            }
            try { keeper.Disconnect(); } catch { }
            return false;
        }
        finally
        {
            keeper.VoiceSessionReceived -= OnSession;
        }
    }

    /// <summary>
    /// Moves the seat back from the keeper to the main connection. The keeper is unwired first so
    /// its own leave doesn't reach OnKeeperVoiceMovedElsewhere, which would end the call and show a
    /// message.
    /// </summary>
    private async Task TakeVoiceBackAsync()
    {
        var keeper = _voiceKeeper;
        if (keeper == null) return;
        string? channel = _currentVoiceChannel;
        UnwireKeeper(keeper);
        QuietVoiceSoundsForHandover();

        if (channel != null)
        {
            var keeperOut = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnKeeperLeft(string _, int __) { keeperOut.TrySetResult(true); }
            keeper.VoiceMovedElsewhere += OnKeeperLeft;

            await _chatClient.JoinVoiceChannelAsync(channel);
            // Waits for the keeper to be reported out, or HandoverWait, then carries on either
            // way.
            await Task.WhenAny(keeperOut.Task, Task.Delay(HandoverWait));
            keeper.VoiceMovedElsewhere -= OnKeeperLeft;
        }
        _voiceKeeper = null;
        try { keeper.Disconnect(); } catch { }

        // Matches only when a main session key is stored, restoring it in place of the keeper's.
        if (_mainVoiceSession is var (sid, key))
            _audioClient.SetVoiceSession(sid, key);

        ShowAwayServerVoice(null);
        RefreshVoiceBar();
        RefreshConnectionText();
    }

    /// <summary>
    /// Drops the call held on another server. _voiceKeeper is nulled and unwired before any await,
    /// so keeper events that arrive meanwhile are ignored.
    /// </summary>
    private async Task EndAwayVoiceAsync(bool playSound)
    {
        var keeper = _voiceKeeper;
        if (keeper == null) return;
        TakeYourselfOffAwayRailVoice();
        _voiceKeeper = null;
        UnwireKeeper(keeper);
        // Leave and disconnect errors are swallowed so the local cleanup below always runs.
        try { await keeper.LeaveVoiceChannelAsync(); } catch { }
        try { keeper.Disconnect(); } catch { }

        if (playSound)
            Mivovo.Services.SoundEffects.PlayLeave(_audioClient.OutputDeviceNumber);

        ClearVoiceHere();
        ShowAwayServerVoice(null);
        RefreshVoiceBar();
        RefreshConnectionText();

        // Audio is reconnected to the server being viewed, since it was pointed at the keeper's
        // server.
        await PointSoundAtThisServerAsync();
    }

    /// <summary>Puts the call down on this computer: no channel, no microphone, an empty voice page.</summary>
    private void ClearVoiceHere()
    {
        _audioClient.CurrentChannel = null;
        _audioClient.StopCapture();
        SaveLearntMicGain();

        _currentVoiceChannel = null;
        _voiceParticipants.Clear();
        _lastVoiceParticipants = new List<VoiceParticipant>();
    }

    /// <summary>
    /// Leaves the voice channel you're in, if any: the server is told, the microphone stops
    /// and the voice page empties. Voice kept on another server is put down the same way.
    /// </summary>
    private async Task LeaveVoiceIfNeededAsync()
    {
        // A call held on another server takes precedence and is ended on its own path.
        if (_voiceKeeper != null)
        {
            await EndAwayVoiceAsync(playSound: true);
            return;
        }
        if (_currentVoiceChannel == null) return;

        StopAllStreams();
        if (_chatClient.IsConnected)
        {
            // A failed leave is ignored; the microphone and page are still cleared.
            try { await _chatClient.LeaveVoiceChannelAsync(); } catch { }
        }
        Mivovo.Services.SoundEffects.PlayLeave(_audioClient.OutputDeviceNumber);

        ClearVoiceHere();
        RefreshShareButtons();
        RefreshVoiceBar();
        RefreshConnectionText();
    }

    /// <summary>
    /// The bar at the foot of the channels: the voice channel you're in (and the push-to-talk
    /// state), or nothing - which hides it - when you're in none. The push-to-talk key is only
    /// listened for, and the soundboard only opens, while you're in one.
    /// </summary>
    private void RefreshVoiceBar()
    {
        // The channel text is only cleared here; when you are in a channel it is left as set
        // elsewhere.
        if (_currentVoiceChannel == null) VoiceBarChannelText.Text = "";
        ApplyPushToTalk();
        RefreshSoundboardTile();
    }

    /// <summary>
    /// Lights the ring round whoever is speaking, on the voice page and under the channels,
    /// and puts it out a moment after they stop.
    /// </summary>
    private void InitializeSpeakingIndicator()
    {
        // Only timestamps are recorded per name. The timer then re-checks every tile and sidebar
        // row each 100 ms at Background priority. This constructor starts the timer at once.
        _audioClient.SpeakingActivity += name => _lastSpokeAt[name] = DateTime.UtcNow;
        new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(100), System.Windows.Threading.DispatcherPriority.Background, (_, _) =>
        {
            var now = DateTime.UtcNow;
            foreach (var view in _voiceParticipants.Concat(_voiceSidebarRows.Values.SelectMany(rows => rows)))
                view.SpeakingRingVisibility = SpokeJustNow(view.Name, now) ? Visibility.Visible : Visibility.Collapsed;
        }, Dispatcher);
    }

    /// <summary>
    /// Drops the current audio connection and reconnects it to the viewed server on the chat port
    /// plus one. A blank username is sent as "You". The main session key is reapplied if one is
    /// stored.
    /// </summary>
    private async Task PointSoundAtThisServerAsync()
    {
        _audioClient.Disconnect();
        if (!_chatClient.IsConnected || _currentHost == null) return;
        string voiceName = string.IsNullOrWhiteSpace(_settings.Username) ? "You" : _settings.Username.Trim();
        await TryConnectAudioAsync(_currentHost, _currentPort + 1, voiceName, _currentIsCentral);
        if (_mainVoiceSession is var (sid, key))
            _audioClient.SetVoiceSession(sid, key);
    }

    /// <summary>
    /// Must attach the same four handlers that UnwireKeeper removes.
    /// </summary>
    private void WireKeeper(ChatClient keeper)
    {
        keeper.VoiceStateReceived += OnKeeperVoiceState;
        keeper.VoiceMovedTo += OnKeeperVoiceMovedTo;
        keeper.VoiceMovedElsewhere += OnKeeperVoiceMovedElsewhere;
        keeper.Disconnected += OnKeeperDisconnected;
    }

    private void UnwireKeeper(ChatClient keeper)
    {
        keeper.VoiceStateReceived -= OnKeeperVoiceState;
        keeper.VoiceMovedTo -= OnKeeperVoiceMovedTo;
        keeper.VoiceMovedElsewhere -= OnKeeperVoiceMovedElsewhere;
        keeper.Disconnected -= OnKeeperDisconnected;
    }

    /// <summary>
    /// Ignored once the keeper is gone. The away server's sidebar is always updated, but the tiles
    /// only follow this state while voice is away.
    /// </summary>
    private void OnKeeperVoiceState(Dictionary<string, List<VoiceParticipant>> state)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_voiceKeeper == null) return;
            ShowAwayServerVoice(state);
            if (_currentVoiceChannel == null || !VoiceIsAway) return;

            var people = state.FirstOrDefault(kv =>
                    string.Equals(kv.Key, _currentVoiceChannel, StringComparison.OrdinalIgnoreCase))
                .Value ?? new List<VoiceParticipant>();

            var now = new HashSet<string>(people.Select(p => p.User), StringComparer.OrdinalIgnoreCase);
            string me = _chatClient.Username;
            if (!VoiceSoundsQuiet)
            {
                // Yourself is excluded, and a join wins over a leave: last {you, A} and now {you,
                // B} plays only the join sound.
                bool someoneNew = now.Any(n => !_keeperLastPeople.Contains(n) &&
                                               !string.Equals(n, me, StringComparison.OrdinalIgnoreCase));
                bool someoneLeft = _keeperLastPeople.Any(n => !now.Contains(n) &&
                                                              !string.Equals(n, me, StringComparison.OrdinalIgnoreCase));
                if (someoneNew)
                    Mivovo.Services.SoundEffects.PlayJoin(_audioClient.OutputDeviceNumber);
                else if (someoneLeft)
                    Mivovo.Services.SoundEffects.PlayLeave(_audioClient.OutputDeviceNumber);
            }
            // Updated even during the quiet window, so later sounds compare against the real set.
            _keeperLastPeople = now;

            _lastVoiceParticipants = people;
            RebuildVoiceParticipants(people);
        });
    }
    private void OnKeeperVoiceMovedTo(string channel, string by, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // The keeper's server moved you; the local channel follows it.
            if (_voiceKeeper == null || string.IsNullOrEmpty(channel)) return;
            _currentVoiceChannel = channel;
            _audioClient.CurrentChannel = channel;
            RefreshVoiceBar();
            RefreshConnectionText();
        });
    }
    private void OnKeeperVoiceMovedElsewhere(string text, int generation)
    {
        // Voice was taken up elsewhere: the call ends without a sound, then the message is shown.
        Dispatcher.BeginInvoke(async () =>
        {
            if (_voiceKeeper == null) return;
            await EndAwayVoiceAsync(playSound: false);
            EmojiText.SetLabel(ConnectionText, "Voice is on another device");
            MessageBox.Show(text, "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }
    private void OnKeeperDisconnected()
    {
        Dispatcher.BeginInvoke(async () =>
        {
            // A lost keeper connection ends the away call with the leave sound.
            if (_voiceKeeper == null) return;
            Mivovo.Services.AudioDebugLog.Write(
                "[Audio] Lost the connection to " + _voiceAwayName + " - left its voice channel");
            await EndAwayVoiceAsync(playSound: true);
        });
    }
    private void AddMoveToVoiceItems(ContextMenu menu, VoiceParticipantView person)
    {
        // The menu needs a connection, the MoveMembers permission, server support and voice not
        // being away.
        if (!_chatClient.IsConnected) return;
        if (!Can("MoveMembers")) return;
        if (_serverFeatures?.MoveVoice != true) return;
        if (VoiceIsAway) return;

        string? from = null;
        string? key = person.Key;

        foreach (var (ch, people) in _voiceStateByChannel)
        {
            // Matches by key when the tile has one, otherwise by name ignoring case, taking the
            // key from the match.
            var match = people.FirstOrDefault(p => !string.IsNullOrEmpty(key)
                ? p.Key == key : string.Equals(p.User, person.Name, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                from = ch;
                if (string.IsNullOrEmpty(key)) key = match.Key;
                break;
            }
        }
        if (from == null || string.IsNullOrEmpty(key)) return;
        // Every voice channel except the person's current one; with none, no menu is added.
        var others = _voiceChannels.Where(c => !string.Equals(c, from, StringComparison.OrdinalIgnoreCase)).ToList();
        if (others.Count == 0) return;
        var moveTo = new MenuItem { Header = "Move to" };
        foreach (var channel in others)
        {
            var item = new MenuItem { Header = channel };
            var where = channel;
            var who = key;
            item.Click += async (_, _) =>
            {
                // Move failures are swallowed; the menu gives no feedback.
                try { await _chatClient.MoveToVoiceChannelAsync(who, where); }
                catch (Exception) {  }
            };
            moveTo.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(moveTo);
    }
    private void OnVoiceMovedTo(string channel, string by, int generation)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Moves tagged with an older connection generation are discarded.
            if (generation != _chatClient.CurrentGeneration) return;
            if (_currentVoiceChannel == null || string.IsNullOrEmpty(channel)) return;
            // Already in that channel (exact comparison): nothing to do.
            if (string.Equals(_currentVoiceChannel, channel, StringComparison.Ordinal)) return;

            // Streams stop because they belong to the channel being left.
            StopAllStreams();
            _currentVoiceChannel = channel;
            _audioClient.CurrentChannel = channel;
            if (VoiceView.Visibility == Visibility.Visible)
                EmojiText.SetLabel(ChannelTitle, channel);

            // The tiles come from the last merged state, whose lookup ignores case.
            _voiceStateByChannel.TryGetValue(channel, out var people);
            _lastVoiceParticipants = people ?? new List<VoiceParticipant>();
            RebuildVoiceParticipants(_lastVoiceParticipants);
            RefreshShareButtons();
            RefreshVoiceBar();
            RefreshConnectionText();
        });
    }
    private void QuietVoiceSoundsForHandover()
    {
        // Join and leave sounds stay silent until VoiceHandoverQuiet has passed from now.
        _voiceHandoverQuietUntil = DateTime.UtcNow + VoiceHandoverQuiet;
    }
    private bool VoiceSoundsQuiet => DateTime.UtcNow < _voiceHandoverQuietUntil;

    /// <summary>
    /// A null host on either side never counts as the same server; hosts compare ignoring case,
    /// ports exactly.
    /// </summary>
    private static bool SameServer(string? hostA, int portA, string? hostB, int portB) =>
        hostA != null && hostB != null && portA == portB &&
        string.Equals(hostA, hostB, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Away means a keeper exists and the server being viewed is not the one it sits on.
    /// </summary>
    private bool VoiceIsAway => _voiceKeeper != null && !SameServer(_currentHost, _currentPort, _voiceAwayHost, _voiceAwayPort);

    private ObservableCollection<VoiceParticipantView> VoiceSidebarRowsFor(string channel)
    {
        // Created on first use and then reused, so a list bound to a channel keeps seeing the same
        // collection.
        if (!_voiceSidebarRows.TryGetValue(channel, out var rows))
            _voiceSidebarRows[channel] = rows = new ObservableCollection<VoiceParticipantView>();
        return rows;
    }
    private void VoiceChannelMembers_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ItemsControl list && list.DataContext is string channel)
            list.ItemsSource = VoiceSidebarRowsFor(channel);
    }
    /// <summary>
    /// Channel names that differ only by case are combined into one list, and null lists are
    /// skipped.
    /// </summary>
    private void ApplyVoiceStateToSidebar(Dictionary<string, List<VoiceParticipant>> state)
    {
        var merged = new Dictionary<string, List<VoiceParticipant>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (channel, people) in state)
        {
            if (people == null) continue;
            if (merged.TryGetValue(channel, out var list)) list.AddRange(people);
            else merged[channel] = new List<VoiceParticipant>(people);
        }

        // Sounds compare the previous state with the new one, so they must run before
        // _voiceStateByChannel is replaced. A join wins over a leave.
        if (!VoiceIsAway && !VoiceSoundsQuiet)
        {
            if (SomeoneJoinedYourVoiceChannel(_voiceStateByChannel, merged))
                Mivovo.Services.SoundEffects.PlayJoin(_audioClient.OutputDeviceNumber);
            else if (SomeoneLeftYourVoiceChannel(_voiceStateByChannel, merged))
                Mivovo.Services.SoundEffects.PlayLeave(_audioClient.OutputDeviceNumber);
        }

        // The sharing sound does not respect the handover quiet window, only the away check.
        if (!VoiceIsAway && SomeoneStartedSharing(_voiceStateByChannel, merged))
            Mivovo.Services.SoundEffects.PlaySharing(_audioClient.OutputDeviceNumber);

        _voiceStateByChannel = merged;
        RefreshVoiceSidebar();
    }
}
