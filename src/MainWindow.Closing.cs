/*
 * Moves keyboard focus into a text box, and on window close stops the timers, tells the server the
 * user is going offline when a session token exists, then releases the account, screen share, mic,
 * voice, chat, audio and embedded server resources before the base handler runs.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NAudio.Wave;
using Velopack;
using Mivovo.Services;
using MediaBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;

namespace Mivovo
{
    public partial class MainWindow : Window
    {
        private void FocusTypingBox(TextBox box) {
            // Queued at Input priority, so the visibility, enabled and read-only checks run when
            // the callback executes, not at call time.
            Dispatcher.InvokeAsync(() => {
                if (!box.IsVisible || !box.IsEnabled || box.IsReadOnly) return;
                box.Focus();
                Keyboard.Focus(box);
                box.CaretIndex = box.Text.Length;
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
        protected override void OnClosed(EventArgs e) {
            ChatClient.SessionExpired -= OnSessionExpired;
            _notificationsPollTimer?.Stop();
            _pushToTalkTimer?.Stop();
            _railUnreadTimer?.Stop();
            if (!string.IsNullOrEmpty(ChatClient.SessionToken))
            {
                // The offline notice gets at most 1.5 seconds; a timeout lets closing continue,
                // and any exception from the wait is swallowed.
                try { Task.Run(() => _account.AskAsync(c => c.GoingOfflineAsync())).Wait(TimeSpan.FromSeconds(1.5)); } catch { }
            }
            // Not awaited, so closing does not wait for it to finish.
            _account.CloseAsync();
            ShutDownScreenShare();
            _micTester.Dispose();
            SaveLearntMicGain();
            try { _voiceKeeper?.Disconnect(); } catch {}
            _chatClient.Dispose();
            _audioClient.Dispose();
            foreach (var s in _embeddedServers)
            {
                s.Stop();
            }
            base.OnClosed(e);
        }
    }
}
