using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

// A screen share's window: your own share ("share") or someone else's ("watch"). It shows the
// page StreamRelay serves on loopback (Assets/stream/stream.html) in a WebView2, and the page
// does the picking, the capturing and the LiveKit room. The page connects to serverUrl (the
// relay, which carries /rtc... to the MIVOVO service), never to the pass's url.
//
// The window and the page talk in WebView2 web messages (chrome.webview.postMessage /
// the "message" event), each a JSON object with a "type":
//
// To the page:
//   {type:"start", mode:"share"|"watch", name, channel, serverUrl, soundUrl, maxHeight, fps, volume, outputDevice}
//       The answer to "ready" (again after every "ready"). name: your own name when sharing, the
//       streamer's when watching. share: offer the picker (capture up to maxHeight pixels high at
//       fps); soundUrl is a WebSocket of this PC's sound (MIVOVO left out), binary messages of
//       48 kHz 16-bit stereo PCM, to publish with the picture once the pass is here. watch: play
//       at volume (0-100) on the output whose name is outputDevice ("" = the default one).
//   {type:"pass", url, token, streamerIdentity, channel}
//       The room's pass, after "start" (at once if it came first). share: publish what was picked.
//       watch: show the tracks of the participant streamerIdentity.
//   {type:"stopped"}
//       watch: the streamer has stopped sharing; say so (the window stays open until closed).
//
// From the page:
//   {type:"ready"}              Its script is listening; send "start" (and the pass, if any).
//   {type:"picked"}             share: something has been picked; the window asks the server for the pass.
//   {type:"ended"}              The stream is over (sharing stopped, the picker cancelled, the room gone): the window closes.
//   {type:"volume", value}      watch: the watcher set the volume, an integer 0-100.
//   {type:"log", text}          A line for MIVOVO's log.
public sealed class StreamWindow : Window
{
    private readonly WebView2 _web;
    private readonly string _mode;
    private readonly string _name;
    private readonly StreamRelay _relay;
    private readonly int _maxHeight;
    private readonly int _fps;
    private bool _pageReady;
    private StreamPassPayload? _pass;
    private bool _streamerStopped;
    private AppSoundCapture? _sound;

    public event Action<StreamWindow>? Picked;
    public event Action<StreamWindow>? Ended;
    public event Action<int>? WatchVolumeChanged;

    public string Channel { get; }
    public string StreamerKey { get; }
    public bool HasPass => _pass != null;
    public int WatchVolume { get; set; }
    public string? OutputDeviceName { get; set; }

    public StreamWindow(string mode, string channel, string streamerKey, string name, StreamRelay relay, int maxHeight, int fps)
    {
        _mode = mode;
        Channel = channel;
        StreamerKey = streamerKey;
        _name = name;
        _relay = relay;
        _maxHeight = maxHeight;
        _fps = fps;

        Title = mode == "share" ? "MIVOVO - Sharing your screen" : $"MIVOVO - {name}'s screen";
        Width = 960;
        Height = 600;
        Background = new SolidColorBrush(Color.FromRgb(30, 33, 41));
        WindowIcon.Apply(this);

        _web = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties
            {
                BrowserExecutableFolder = BrowserFolder(),
                UserDataFolder = AppFolders.InLocal("WebView2Share")
            },
            Source = new Uri(relay.PageUrl)
        };
        _web.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (e.IsSuccess) return;
            Log("the browser engine didn't start: " + e.InitializationException.Message);
            MessageBox.Show(this, "Screen sharing couldn't start: " + e.InitializationException.Message, "MIVOVO",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        };
        _web.WebMessageReceived += OnPageMessage;
        Content = _web;
    }

    /// <summary>MIVOVO's own copy of the browser engine once one has been fetched for this
    /// (BackupBrowserWindow), else null for Windows' own.</summary>
    private static string? BrowserFolder() => BackupBrowser.InUse ? BackupBrowser.ReadyFolder : null;

    /// <summary>Whether there's a browser engine to show the page with.</summary>
    public static bool BrowserAvailable()
    {
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(BrowserFolder()) != null; }
        catch { return false; }
    }

    /// <summary>The server's pass for this stream: sent on to the page, and a share starts sending this PC's sound.</summary>
    public void GivePass(StreamPassPayload pass)
    {
        _pass = pass;
        if (_mode == "share" && _sound == null)
        {
            var sound = new AppSoundCapture();
            sound.Chunk += _relay.SendSound;
            _sound = sound;
            _ = Task.Run(() =>
            {
                var problem = sound.Start();
                if (problem != null) Log("sharing without sound: " + problem);
            });
        }
        if (_pageReady) Send(PassMessage(pass));
    }

    /// <summary>The streamer being watched has stopped.</summary>
    public void StreamerStopped()
    {
        _streamerStopped = true;
        if (_pageReady) Send(new { type = "stopped" });
    }

    public void Log(string line) => AudioDebugLog.Write($"[Stream] {_mode} {Channel}: {line}");

    private static object PassMessage(StreamPassPayload pass) =>
        new { type = "pass", url = pass.Url, token = pass.Token, streamerIdentity = pass.StreamerIdentity, channel = pass.Channel };

    private void Send(object message) => _web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));

    private void OnPageMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var message = JsonDocument.Parse(e.WebMessageAsJson);
        var root = message.RootElement;
        switch (root.GetProperty("type").GetString())
        {
            case "ready":
                _pageReady = true;
                Send(new
                {
                    type = "start", mode = _mode, name = _name, channel = Channel,
                    serverUrl = _relay.ServerUrl, soundUrl = _mode == "share" ? _relay.SoundUrl : "",
                    maxHeight = _maxHeight, fps = _fps, volume = WatchVolume, outputDevice = OutputDeviceName ?? ""
                });
                if (_pass != null) Send(PassMessage(_pass));
                if (_streamerStopped) Send(new { type = "stopped" });
                break;
            case "picked":
                Picked?.Invoke(this);
                break;
            case "ended":
                Close();
                break;
            case "volume":
                WatchVolume = root.GetProperty("value").GetInt32();
                WatchVolumeChanged?.Invoke(WatchVolume);
                break;
            case "log":
                Log(root.GetProperty("text").GetString() ?? "");
                break;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _sound?.Dispose();
        _web.Dispose();
        Ended?.Invoke(this);
    }
}
