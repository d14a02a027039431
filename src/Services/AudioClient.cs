using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using Mivovo.Services.Denoise;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Mivovo.Services
{
    /// <summary>
    /// Client for the Mivovo voice server.
    /// Handles UDP audio transmission (16kHz Mono, Opus).
    /// Each outgoing UDP packet carries a 4-byte sequence number for jitter/reorder handling.
    /// </summary>
    public class AudioClient : IDisposable
    {
        public string Username { get; set; } = "You";
        
        // -1 forces NAudio to choose the default Windows device. 
        public int InputDeviceNumber { get; set; } = -1; 
        public int OutputDeviceNumber { get; set; } = -1;

        // Every call into a sound device runs on one background thread, in order, so a device that
        // blocks (dead USB mic, speakers woken from sleep) never holds up the caller.
        private readonly System.Collections.Concurrent.BlockingCollection<(string What, Action Work)> _deviceWork = new();

        private void OnDeviceThread(string what, Action work)
        {
            // The lock makes sure only one device thread is ever started, even when two callers
            // arrive at once.
            lock (_deviceWork)
            {
                if (_deviceThread == null)
                {
                    _deviceThread = new Thread(DeviceLoop) { IsBackground = true, Name = "MIVOVO sound devices" };
                    _deviceThread.Start();
                }
            }

            // After Dispose calls CompleteAdding, Add throws InvalidOperationException, so work
            // handed in later is quietly dropped.
            try { _deviceWork.Add((what, work)); }
            catch (InvalidOperationException) { }
        }

        private void DeviceLoop()
        {
            foreach (var (what, work) in _deviceWork.GetConsumingEnumerable())
            {
                var started = Stopwatch.StartNew();

                // Says so if it TAKES a while, but never gives up and throws work away: a slow device
                // still gets its audio.
                using var slow = new System.Threading.Timer(_ =>
                    AudioDebugLog.Write("[Audio] Still waiting on Windows after 5 s: " + what + " (MIVOVO itself carries on)"),
                    null, TimeSpan.FromSeconds(5), System.Threading.Timeout.InfiniteTimeSpan);

                // The timer fires once, 5 s in, and is disposed when this pass ends, so work that
                // finishes sooner never logs it.
                try { work(); }
                catch (Exception ex) { AudioDebugLog.Write("[Audio] " + what + " FAILED: " + ex.Message); }
                if (started.ElapsedMilliseconds > 1500) AudioDebugLog.Write($"[Audio] {what} took {started.ElapsedMilliseconds / 1000.0:0.0} s");
            }
        }

        /// <summary>Per-talker playback gain, 0..MaxUserVolume; a talker not listed plays at 1.0. Written
        /// and read on different threads - hence the concurrent dictionary.</summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, float> _userVolumes =
            new(StringComparer.OrdinalIgnoreCase);

        /// <param name="volume">0..<see cref="MaxUserVolume"/> - 1.0 is normal</param>
        public void SetUserVolume(string user, float volume)
        {
            if (string.IsNullOrEmpty(user)) return;

            volume = Math.Clamp(volume, 0f, MaxUserVolume);
            // Anything within 0.005 of 1.0 counts as normal and is removed, so the dictionary
            // holds only real adjustments; 0.997 plays as 1.0.
            if (Math.Abs(volume - 1f) < 0.005f) _userVolumes.TryRemove(user, out _);
            else _userVolumes[user] = volume;
        }

        private float VolumeOf(string user) => _userVolumes.TryGetValue(user, out var v) ? v : 1f;

        public bool IsConnected => _isConnected;

        /// <summary>"Default" first, then the names Windows gives its microphones.</summary>
        public static List<string> GetInputDeviceNames()
        {
            // "Default" sits at index 0, so list index i + 1 is device number i.
            var names = new List<string> { "Default" };
            for (var i = 0; i < WaveInEvent.DeviceCount; i++) names.Add(WaveInEvent.GetCapabilities(i).ProductName);
            return names;
        }

        public static List<string> GetOutputDeviceNames()
        {
            var names = new List<string> { "Default" };
            for (var i = 0; i < WaveInterop.waveOutGetNumDevs(); i++) names.Add(OutputCapabilities(i).ProductName);
            return names;
        }

        /// <summary>
        /// Points the call at a microphone and speakers BY NAME, and moves a call already in progress over
        /// to them.
        /// </summary>
        public void ApplyDeviceSelection(string inputDeviceName, string outputDeviceName)
        {
            ApplyDeviceSelection(inputDeviceName, outputDeviceName, force: false);
        }

        private void ApplyDeviceSelection(string inputDeviceName, string outputDeviceName, bool force)
        {
            var inputChanged = force || inputDeviceName != _inputDeviceName;
            var outputChanged = force || outputDeviceName != _outputDeviceName;
            _inputDeviceName = inputDeviceName;
            _outputDeviceName = outputDeviceName;

            var inputWas = InputDeviceNumber;
            var outputWas = OutputDeviceNumber;
            InputDeviceNumber = FindInputDevice(inputDeviceName);
            OutputDeviceNumber = FindOutputDevice(outputDeviceName);
            // The same name can end up at a different device number.
            inputChanged |= InputDeviceNumber != inputWas;
            outputChanged |= OutputDeviceNumber != outputWas;

            if (inputChanged) OnDeviceThread("switching microphones", () =>
            {
                // Only while the microphone is open - otherwise the next start opens on what's here now.
                if (_waveIn == null && _aecMic == null) return;
                StopCaptureNow();
                StartCaptureNow();
                AudioDebugLog.Write("[Audio] Microphone switched to " + (inputDeviceName ?? "the Windows default"));
            });

            if (outputChanged)
            {
                // Copied now so the queued work opens the device chosen at this call, even if
                // OutputDeviceNumber changes before it runs.
                var device = OutputDeviceNumber;
                OnDeviceThread("switching speakers", () =>
                {
                    if (_waveOut == null || _playbackBuffer == null) return;
                    // Keep the buffer (incoming audio is queued there) - just put it through the new
                    // speakers.
                    try { _waveOut.Stop(); } catch { }
                    // If opening the new speakers throws, the device loop logs it and _waveOut
                    // stays null, so later switches return early.
                    _waveOut.Dispose();
                    _waveOut = null;

                    var output = new WaveOutEvent { DeviceNumber = device };
                    output.Init(_playbackBuffer);
                    output.Play();
                    _waveOut = output;
                    AudioDebugLog.Write("[Audio] Speakers switched to " + (outputDeviceName ?? "the Windows default"));

                    // The echo canceller compares against the speakers, so restart it on the new ones
                    // (the microphone switch already does that if the mic changed too).
                    if (!inputChanged && _aecMic != null) { StopCaptureNow(); StartCaptureNow(); }
                });
            }
        }

        /// <summary>The microphone called NAME, else the one Windows itself gives recording, else -1
        /// (NAudio's own default).</summary>
        private static int FindInputDevice(string name)
        {
            var count = WaveInEvent.DeviceCount;
            if (!string.IsNullOrEmpty(name))
                for (var i = 0; i < count; i++)
                    if (WaveInEvent.GetCapabilities(i).ProductName == name) return i;

            // Windows' default recording device, matched by name; WaveIn cuts product names to 31
            // characters, hence the prefix match.
            var windowsDefault = WindowsDefaultDeviceName(DataFlow.Capture);
            if (windowsDefault != null)
                for (var i = 0; i < count; i++)
                {
                    var candidate = WaveInEvent.GetCapabilities(i).ProductName;
                    // Exact names always match. Only a WaveIn name at the full 31-character cut is
                    // taken as the prefix of a longer Windows name.
                    if (candidate == windowsDefault || (candidate.Length >= 31 && windowsDefault.StartsWith(candidate, StringComparison.Ordinal)))
                        return i;
                }

            return -1;
        }

        private static int FindOutputDevice(string name)
        {
            // Unlike the microphone, no name goes straight to -1, which WaveOut takes as Windows'
            // default speakers.
            if (string.IsNullOrEmpty(name)) return -1; // meaning: "Default"
            for (var i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
                if (OutputCapabilities(i).ProductName == name) return i;
            return -1;
        }

        /// <summary>An output device's name and abilities, as NAudio's WaveOut.GetCapabilities gives them
        /// (that class is in NAudio.WinForms, which MIVOVO doesn't use).</summary>
        private static WaveOutCapabilities OutputCapabilities(int device)
        {
            NAudio.MmException.Try(WaveInterop.waveOutGetDevCaps(device, out var caps,
                System.Runtime.InteropServices.Marshal.SizeOf<WaveOutCapabilities>()), "waveOutGetDevCaps");
            return caps;
        }

        /// <summary>
        /// The friendly name of Windows' default device for this flow (console role), or null if it
        /// can't be read.
        /// </summary>
        private static string WindowsDefaultDeviceName(DataFlow flow)
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                if (!enumerator.HasDefaultAudioEndpoint(flow, Role.Console)) return null;
                return enumerator.GetDefaultAudioEndpoint(flow, Role.Console).FriendlyName;
            }
            catch { return null; }
        }

        /// <summary>Raised after sound devices were plugged in or taken out and the selection was
        /// applied again.</summary>
        public event Action DevicesChanged;

        /// <summary>A microphone appeared that wasn't there before; carries its name.</summary>
        public event Action<string> NewMicrophoneFound;

        private static HashSet<string> MicrophoneNamesNow()
        {
            try { return new HashSet<string>(GetInputDeviceNames().Where(n => n != "Default"), StringComparer.Ordinal); }
            catch { return new HashSet<string>(StringComparer.Ordinal); }
        }

        /// <summary>
        /// Notices microphones and speakers being plugged in and taken out while MIVOVO is running,
        /// through Windows' endpoint notifications.
        /// </summary>
        public void WatchDevices()
        {
            if (_deviceEvents != null) return;
            try
            {
                _deviceEvents = new MMDeviceEnumerator();
                _deviceWatcher = new AudioDeviceWatcher(OnDevicesChanging);
                _deviceEvents.RegisterEndpointNotificationCallback(_deviceWatcher);

                // The microphones BEFORE anything is plugged in, so the first plug-in stands out.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    var now = MicrophoneNamesNow();
                    // If a device change already stored a newer list, it wins over this first
                    // look.
                    lock (_deviceWork) _knownMicrophones ??= now;
                });
            }
            catch (Exception ex) { AudioDebugLog.Write("[Audio] Can't watch for devices being plugged in: " + ex.Message); }
        }

        private void OnDevicesChanging()
        {
            // Windows announces several in a row as one endpoint arrives; wait until it's quiet.
            _deviceSettle?.Dispose();
            // Each notification replaces the previous timer, so the lookup runs only after 1.2 s
            // with no further notifications.
            _deviceSettle = new System.Threading.Timer(_ =>
            {
                AudioDebugLog.Write("[Audio] Sound devices changed - looking them up again");
                var now = MicrophoneNamesNow();
                HashSet<string> before;
                // Swapped under the same lock as the first look. While that look hasn't finished,
                // before is null and nothing is announced as new.
                lock (_deviceWork) { before = _knownMicrophones; _knownMicrophones = now; }

                // With no microphone chosen, a new one that Windows made its default is already the one
                // in use - don't announce it as new.
                var added = before == null ? null : now.FirstOrDefault(name => !before.Contains(name));
                if (added != null &&
                    string.IsNullOrEmpty(_inputDeviceName) &&
                    WindowsDefaultDeviceName(DataFlow.Capture) is { } windowsDefault &&
                    (windowsDefault == added ||
                     (added.Length >= 31 && windowsDefault.StartsWith(added, StringComparison.Ordinal))))
                {
                    added = null;
                }

                // Whatever the name now resolves to - this microphone if it just arrived, a different one
                // if it just left and Windows promoted another to its default.
                ApplyDeviceSelection(_inputDeviceName, _outputDeviceName, force: true);

                if (added != null)
                {
                    AudioDebugLog.Write("[Audio] New microphone plugged in: " + added);
                    try { NewMicrophoneFound?.Invoke(added); } catch { }
                }

                try { DevicesChanged?.Invoke(); } catch { }
            }, null, 1200, System.Threading.Timeout.Infinite);
        }

        public string CurrentChannel
        {
            get => _currentChannel;
            set
            {
                _currentChannel = value;
                // With an encrypted call whose key hasn't arrived, this sends nothing yet.
                if (value != null) SendHeartbeat(); // announce ourselves at once, not at the next tick
            }
        }
        public bool Muted { get; set; }
        /// <summary>Only transmit while the talk key is held.</summary>
        public bool PushToTalk
        {
            get => _pushToTalk;
            set => _pushToTalk = value;
        }
        /// <summary>Talk key currently down. Set and read on different threads, so volatile.</summary>
        public bool PushToTalkHeld
        {
            get => _pushToTalkHeld;
            set => _pushToTalkHeld = value;
        }
        public bool Deafened { get; set; }
        private volatile bool _pushToTalk;
        private volatile bool _pushToTalkHeld;

        /// <summary>Raised when the receive loop ends.</summary>
        public event Action Disconnected;

        /// <summary>
        /// Fires on every voice frame above the activity threshold - our own and every talker we hear -
        /// on a background thread, ~50 times/sec while someone is speaking.
        /// </summary>
        public event Action<string> SpeakingActivity;

        /// <summary>Samples below this in magnitude count as silence.</summary>
        private const short ActivityThreshold = 800;

        private static bool HasActivity(short[] samples, int count)
        {
            for (var i = 0; i < count; i++)
                if (Math.Abs(samples[i]) > ActivityThreshold) return true;
            return false;
        }

        /// <summary>
        /// Connects the call's UDP audio to the given host/port. With <paramref name="secure"/> set, the
        /// datagrams are AES-GCM sealed with the key handed to <see cref="SetVoiceSession"/>; nothing is
        /// sent until it arrives.
        /// </summary>
        public async Task ConnectAsync(string host, int port, string username, bool secure = false)
        {
            Username = username;
            lock (_cryptoLock) _secure = secure;
            _serverEndPoint = await ResolveEndPointAsync(host, port);

            _udpClient = new UdpClient(0); // system-assigned send/receive port
            // A connected UDP socket takes datagrams only from this endpoint, and Send needs no
            // address.
            _udpClient.Connect(_serverEndPoint);

            _encoder = new OpusEncoder(Format.SampleRate, Format.Channels, OpusApplication.OPUS_APPLICATION_VOIP);

			var playbackBuffer = new BufferedWaveProvider(Format) { DiscardOnBufferOverflow = true };
            _playbackBuffer = playbackBuffer;            
			var outputDevice = OutputDeviceNumber;
            OnDeviceThread("opening the speakers", () =>
            {
                var output = new WaveOutEvent { DeviceNumber = outputDevice };
                output.Init(playbackBuffer);
                output.Play();
                _waveOut = output;
            });
                        
            _cts = new CancellationTokenSource();
            _isConnected = true;
            _ = Task.Run(() => ReceiveLoopAsync(_cts.Token));

            // The mix clock restarts on the first tick - see JitterTimerTick().
            _mixClock.Reset();
            // Ticking every 10 ms for 20 ms frames means a late timer costs at most half a frame,
            // and the stopwatch, not the tick count, decides how much to mix.
            _jitterTimer = new System.Threading.Timer(_ => JitterTimerTick(), null, 0, 10);
            _heartbeatTimer = new System.Threading.Timer(_ => SendHeartbeat(), null, HeartbeatInterval, HeartbeatInterval);

            AudioDebugLog.Write($"[Audio] Connected (UDP) to {_serverEndPoint} as '{username}'{(secure ? " - encrypted" : "")}");
            // With secure set and no key yet, this sends nothing; SetVoiceSession announces us
            // once the key arrives.
            SendHeartbeat(); // announce our UDP endpoint right away
        }

        /// <summary>
        /// Arms the call's voice encryption once the server has sent the key.
        /// </summary>
        public void SetVoiceSession(uint sessionId, byte[] key)
        {
            lock (_cryptoLock)
            {
                _sealKey?.Dispose();
                _openKey?.Dispose();
                _voiceSessionId = sessionId;
                // The 16 is the authentication tag size in bytes. Sending and receiving each get
                // their own AesGcm instance, under the same lock.
                _sealKey = new AesGcm(key, 16);
                _openKey = new AesGcm(key, 16);
                // A new key starts a new numbering. The send counter goes back to 0 and the replay
                // window forgets what it saw under the old key.
                _sealCounter = 0;
                _replay = default;
            }
            AudioDebugLog.Write("[Audio] Voice encryption key received");
            SendHeartbeat(); // announce ourselves under the new key right away
        }

        private void ClearVoiceSession()
        {
            lock (_cryptoLock)
            {
                _sealKey?.Dispose();
                _openKey?.Dispose();
                _sealKey = _openKey = null;
                _voiceSessionId = 0;
                _secure = false;
            }
        }

        /// <summary>
        /// An IP address or "localhost" needs no DNS lookup.
        /// </summary>
        private static async Task<IPEndPoint> ResolveEndPointAsync(string host, int port)
        {
            if (IPAddress.TryParse(host, out var ip)) return new IPEndPoint(ip, port);
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return new IPEndPoint(IPAddress.Loopback, port);
            var resolved = await Dns.GetHostAddressesAsync(host);
            // The UDP socket is IPv4, so prefer an IPv4 address.
            var address = resolved.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? resolved[0];
            return new IPEndPoint(address, port);
        }

        /// <summary>
        /// Echo cancellation for the microphone - on by default. Turning it off records through NAudio's
        /// own microphone; an open microphone restarts to apply the change.
        /// </summary>
        public bool EchoCancellation
        {
            get => _echoCancellation;
            set
            {
                if (_echoCancellation == value) return;
                _echoCancellation = value;
                OnDeviceThread("restarting the microphone", () =>
                {
                    if (_waveIn == null && _aecMic == null) return;
                    StopCaptureNow();
                    StartCaptureNow();
                });
            }
        }

        /// <summary>
        /// Microphones whose echo canceller couldn't keep up in time; they go straight to NAudio's own
        /// microphone from then on.
        /// </summary>
        private readonly HashSet<string> _echoCancellerTooSlowFor = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Is the canceller genuinely running? <see cref="EchoCancellation"/> says what you <em>asked</em>
        /// for.
        /// </summary>
        public bool EchoCancellationRunning => _aecMic != null;

        public MicGain MicGain { get; } = new();

        /// <summary>
        /// Noise reduction on the microphone; an open microphone restarts to apply the change.
        /// </summary>
        public bool NoiseReduction
        {
            get => _noiseReduction;
            set
            {
                if (_noiseReduction == value) return;
                _noiseReduction = value;
                OnDeviceThread("restarting the microphone", () =>
                {
                    if (_waveIn == null && _aecMic == null) return;
                    StopCaptureNow();
                    StartCaptureNow();
                });
            }
        }

        public void StartCapture()
        {
            OnDeviceThread("opening the microphone", StartCaptureNow);
        }

        private void StartCaptureNow()
        {
            if (_waveIn != null || _aecMic != null) return;

            // A microphone named here once failed "in time" and won't try the canceller again; the
            // default microphone is filed under "".
            if (_echoCancellation && !_echoCancellerTooSlowFor.Contains(_inputDeviceName ?? ""))
            {
                // Cleared on every start so samples from the previous microphone, possibly at
                // another rate, never run into the new one's frames.
                _pendingSamples.Clear();
                _denoiser = _noiseReduction ? new MicDenoiser() : null;
                var mic = new EchoCancellingMic(_inputDeviceName, _outputDeviceName);
                mic.Samples += OnEchoCancelledSamples;
                var problem = mic.Start();
                if (problem == null)
                {
                    _aecMic = mic;
                    AudioDebugLog.Write("[Audio] Mic capture started with echo cancellation" + (_denoiser != null ? " and noise reduction" : ""));
                    return;
                }

                // The failed canceller is not kept, so it must not feed the buffer.
                mic.Samples -= OnEchoCancelledSamples;

                // A microphone the canceller can't keep up with fails the same way every time, so later
                // starts go straight to NAudio's own microphone.
                if (problem.Contains("in time")) _echoCancellerTooSlowFor.Add(_inputDeviceName ?? "");
                AudioDebugLog.Write("[Audio] Echo cancellation unavailable (" + problem + ") - recording the microphone without it");
            }

            try
            {
                _pendingSamples.Clear();
                _denoiser = _noiseReduction ? new MicDenoiser() : null;

                // Recorded at 48 kHz for the denoiser; without noise reduction, at the call's own format.
                var waveFormat = _denoiser != null ? new WaveFormat(48000, 16, 1) : Format;

                // The chosen microphone, else Windows' default recording device.
                var inputDevice = !string.IsNullOrEmpty(_inputDeviceName) && InputDeviceNumber >= 0
                                  ? InputDeviceNumber
                                  : FindInputDevice(null);
                // Without noise reduction, 20 ms at 16 kHz is 320 samples, exactly one frame per
                // callback.
                _waveIn = new WaveInEvent
                {
                    WaveFormat = waveFormat,
                    BufferMilliseconds = 20,
                    DeviceNumber = inputDevice // -1: NAudio's own default
                };
                _waveIn.DataAvailable += OnMicDataAvailable;
                _waveIn.StartRecording();
                AudioDebugLog.Write("[Audio] Mic capture started" + (_denoiser != null ? " (noise reduction on)" : ""));
            }
            catch (Exception ex)
            {
                AudioDebugLog.Write("[Audio] Mic capture FAILED: " + ex.Message);
                _waveIn = null;
            }
        }

        public void StopCapture()
        {
            OnDeviceThread("closing the microphone", StopCaptureNow);
        }

        private void StopCaptureNow()
        {
            if (_aecMic != null)
            {
                var mic = _aecMic;
                _aecMic = null;
                mic.Samples -= OnEchoCancelledSamples;
                mic.Dispose();
                _pendingSamples.Clear();
                _denoiser = null;
            }
            if (_waveIn == null) return;
            _waveIn.DataAvailable -= OnMicDataAvailable;
            try { _waveIn.StopRecording(); } catch { }
            _waveIn.Dispose();
            _waveIn = null;
            _pendingSamples.Clear();
            _denoiser = null;
        }

        /// <summary>
        /// The canceller's capture thread. Its samples are already 16 kHz mono PCM - the call's own format.
        /// </summary>
        private void OnEchoCancelledSamples(short[] samples, int count)
        {
            TakeMicAudio(d => d.Process16k(samples, count, _pendingSamples), () =>
            {
                for (var i = 0; i < count; i++) _pendingSamples.Add(samples[i]);
            });
        }

        /// <summary>NAudio's own microphone path.</summary>
        private void OnMicDataAvailable(object sender, WaveInEventArgs e)
        {
            TakeMicAudio(d => d.Process(e.Buffer, e.BytesRecorded, _pendingSamples), () =>
            {
                // The 16-bit little-endian samples WaveInEvent hands over, as-is.
                for (int i = e.BytesRecorded / 2, n = 0; n < i; n++)
                    _pendingSamples.Add((short)(e.Buffer[n * 2] | (e.Buffer[n * 2 + 1] << 8)));
            });
        }

        /// <summary>
        /// Both microphone paths feed the same buffer: <paramref name="denoise"/> when noise reduction is
        /// on, <paramref name="takeAsIs"/> when it isn't. Every full frame is then leveled, reported and
        /// sent.
        /// </summary>
        private void TakeMicAudio(Action<MicDenoiser> denoise, Action takeAsIs)
        {
            if (Muted || CurrentChannel == null || _encoder == null) return;

            // Read from the volatile fields, since the key is pressed on another thread.
            if (_pushToTalk && !_pushToTalkHeld)
            {
                // Don't hoard audio while waiting for the key.
                _pendingSamples.Clear();
                _denoiser?.DropPartialFrame();
                return;
            }

            var denoiser = _denoiser;
            if (denoiser != null) denoise(denoiser);
            else takeAsIs();

            // Leftover samples short of 320 wait for the next callback, so frames are always
            // exactly 20 ms.
            while (_pendingSamples.Count >= FrameSizeSamples)
            {
                var frame = _pendingSamples.GetRange(0, FrameSizeSamples).ToArray();
                _pendingSamples.RemoveRange(0, FrameSizeSamples);

                // The denoiser's own voice detection, when there is one, guides the gain.
                MicGain.Process(frame, FrameSizeSamples, denoiser?.TalkingNow);

                if (HasActivity(frame, FrameSizeSamples))
                    SpeakingActivity?.Invoke(Username);
                SendEncodedFrame(frame);
            }
        }

        private void SendEncodedFrame(short[] frame)
        {
            if (_encoder == null || CurrentChannel == null) return;
            var encoded = new byte[4000];
            int len;
            try
            {
                len = _encoder.Encode(frame, 0, FrameSizeSamples, encoded, 0, encoded.Length);
            }
            catch
            {
                return;
            }
            SendPacket(CurrentChannel, encoded, len);
        }

        private void SendHeartbeat()
        {
            if (CurrentChannel == null) return;
            SendPacket(CurrentChannel, Array.Empty<byte>(), 0);
        }

        /// <summary>
        /// Fire-and-forget UDP frame: [channel string][username string][seq UInt32][audioLen Int32]
        /// [audioBytes], sealed when the call is encrypted.
        /// </summary>
        private void SendPacket(string channel, byte[] audioData, int audioLength)
        {
            var udp = _udpClient;
            if (udp == null) return;

            try
            {
                byte[] buffer;
                lock (_cryptoLock)
                {
                    // This returns before a sequence number is used, so nothing is numbered or
                    // sent until the key arrives. That includes the heartbeat ConnectAsync sends
                    // at once.
                    if (_secure && _sealKey == null) return; // encrypted call, but the key hasn't arrived yet
                    using (var ms = new MemoryStream())
                    using (var writer = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
                    {
                        // BinaryWriter writes each string with a length prefix and the integers as
                        // 4 little-endian bytes. ProcessIncomingDatagram must read the fields back
                        // in exactly this order.
                        writer.Write(channel);
                        writer.Write(Username);
                        // The post-increment runs under _cryptoLock, so the heartbeat timer and
                        // the microphone thread never put the same number on two datagrams.
                        writer.Write(_sendSequence++);
                        writer.Write(audioLength);
                        writer.Write(audioData, 0, audioLength);
                        buffer = ms.ToArray();
                        // The pre-increment gives the first sealed datagram under a key the number
                        // 1; SetVoiceSession resets the counter to 0.
                        if (_secure)
                            buffer = VoiceCrypto.Seal(_sealKey, 1, _voiceSessionId, ++_sealCounter, buffer);
                    }
                }

                udp.Send(buffer, buffer.Length);
            }
            catch (Exception ex)
            {
                AudioDebugLog.Write("[Audio] UDP send FAILED: " + ex.Message);
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && _udpClient != null)
                {
                    UdpReceiveResult result;
                    try
                    {
                        result = await _udpClient.ReceiveAsync(token);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (SocketException) when (!token.IsCancellationRequested)
                    {
                        // Windows reports an unrelated ICMP "port unreachable" on connected UDP as a
                        // ConnectionReset on the next receive - harmless, so just keep listening.
                        try { await Task.Delay(50, token); } catch (OperationCanceledException) { return; }
                        continue;
                    }

                    var datagram = result.Buffer;
                    lock (_cryptoLock)
                    {
                        if (_secure)
                        {
                            // Until the key arrives, or with the wrong one, or under a replayed number:
                            // silence.
                            if (_openKey == null) continue;
                            if (!VoiceCrypto.TryReadHeader(datagram, out var session, out var number)) continue;
                            if (session != _voiceSessionId) continue;
                            var opened = VoiceCrypto.Open(_openKey, 2, datagram);
                            // The replay window is consulted only after Open succeeds, so a
                            // datagram that fails authentication can't move it and block genuine
                            // numbers.
                            if (opened == null || !_replay.Accept(number)) continue;
                            datagram = opened;
                        }
                    }

                    ProcessIncomingDatagram(datagram);
                }
            }
            catch (Exception ex)
            {
                AudioDebugLog.Write("[Audio] Receive loop ended: " + ex.Message);
            }
            finally
            {
                // A loop that a newer connection has replaced leaves that connection be.
                if (_cts?.Token == token)
                {
                    // Disconnect cancels _cts without replacing it, so ending through Disconnect
                    // still raises Disconnected. Only a loop that a newer ConnectAsync has
                    // superseded stays quiet.
                    _isConnected = false;
                    Disconnected?.Invoke();
                }
            }
        }

        private void ProcessIncomingDatagram(byte[] datagram)
        {
            string fromChannel, fromUser;
            uint sequence;
            byte[] encoded;

            try
            {
                using var ms = new MemoryStream(datagram);
                using var reader = new BinaryReader(ms, Encoding.UTF8);
                fromChannel = reader.ReadString();
                fromUser = reader.ReadString();
                sequence = reader.ReadUInt32();
                var len = reader.ReadInt32();
                // A negative length throws and lands in the catch. A length past the end of the
                // datagram just returns the bytes that are there.
                encoded = reader.ReadBytes(len);
            }
            catch (Exception ex)
            {
                AudioDebugLog.Write("[Audio] Failed to parse incoming datagram: " + ex.Message);
                return;
            }

            // UDP can reorder or duplicate packets.
            if (_lastSequenceBySender.TryGetValue(fromUser, out var lastSeq) && lastSeq - sequence < SequenceLateWindow)
                return;
            // The check above runs in unsigned arithmetic. With 1000 last seen, a 1000 gives 0 and
            // a 990 gives 10, both under 500, so both are dropped. A 1200 gives 1000 - 1200, which
            // wraps to about 4.29 billion, so it is kept. So is anything 500 or more behind, which
            // lets a sender that restarted its numbering be heard again. Heartbeats, our own echo
            // and other channels' traffic all move this mark too.
            _lastSequenceBySender[fromUser] = sequence;

            var shouldHear = !Deafened && fromChannel == CurrentChannel && fromUser != Username;
            if (encoded.Length == 0) return; // keepalive / heartbeat - nothing to play
            if (shouldHear) DecodeAndEnqueue(encoded, fromUser);
        }

        private void DecodeAndEnqueue(byte[] encoded, string fromUser)
        {
            IncomingVoice rx;
            lock (_jitterLock)
            {
                if (!_incoming.TryGetValue(fromUser, out rx)) _incoming[fromUser] = rx = new IncomingVoice();
            }
            var pcm = new short[FrameSizeSamples];
            int decoded;
            try
            {
                decoded = rx.Decoder.Decode(encoded, 0, encoded.Length, pcm, 0, FrameSizeSamples, false);
            }
            catch
            {
                return;
            }
            if (decoded <= 0) return;
            if (HasActivity(pcm, decoded)) SpeakingActivity?.Invoke(fromUser);
            // A short decode is trimmed so the mix adds only real samples.
            if (decoded < pcm.Length) Array.Resize(ref pcm, decoded);

            lock (_jitterLock)
            {
                // Past 15 frames (300 ms) the oldest go, so a talker's delay can't grow without
                // limit.
                rx.Frames.Enqueue(pcm);
                // Safety cap on queued audio.
                while (rx.Frames.Count > MaxQueuedFrames) rx.Frames.Dequeue();
                rx.LastFrameUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Runs every 10 ms and mixes as many 20 ms frames as the clock says are due.
        /// </summary>
        private void JitterTimerTick()
        {
            // A tick that finds the previous one still mixing leaves the catching up to the next one.
            if (Interlocked.Exchange(ref _mixing, 1) == 1) return;
            try
            {
                // The clock starts at the first tick after connecting, so each tick mixes every frame
                // that's due - several at once after a late tick.
                if (!_mixClock.IsRunning)
                {
                    _mixClock.Restart();
                    _framesMixed = 0;
                }
                // The +1 makes the very first tick, at 0 ms, mix one frame. At 45 ms, due = 45 /
                // 20 + 1 = 3. After a stall to 400 ms with 3 frames mixed, due is 21 and needed is
                // 18. That is over the cap, so _framesMixed jumps to 16 and five frames play,
                // bringing it level with 21.
                var due = _mixClock.ElapsedMilliseconds / 20 + 1;
                var needed = due - _framesMixed;
                if (needed > MostFramesPerTick) // a long stall: drop the backlog, play on in time
                {
                    _framesMixed = due - MostFramesPerTick;
                    needed = MostFramesPerTick;
                }
                for (; needed > 0; needed--)
                {
                    _framesMixed++;
                    MixOneFrame();
                }
            }
            finally
            {
                Interlocked.Exchange(ref _mixing, 0);
            }
        }

        /// <summary>
        /// One 20 ms frame: mix every primed talker's next frame at their volume, and queue the result
        /// for the speakers.
        /// </summary>
        private void MixOneFrame()
        {
            int[] mix = null;
            var maxLen = 0;
            var now = DateTime.UtcNow;
            List<string> idle = null;

            lock (_jitterLock)
            {
                foreach (var (key, rx) in _incoming)
                {
                    if (!rx.Primed)
                    {
                        // A talker starts playing only with 3 frames (60 ms) queued, and goes back
                        // to waiting whenever the queue runs dry. So a late packet costs a short
                        // gap rather than a stutter every frame.
                        if (rx.Frames.Count >= JitterTargetDepth) rx.Primed = true;
                        else
                        {
                            // Only a talker who is waiting, has nothing queued and has sent
                            // nothing for 30 s is removed; their decoder goes with them and is
                            // created fresh on their next packet.
                            if (rx.Frames.Count == 0 && now - rx.LastFrameUtc > IncomingVoiceIdle) (idle ??= new()).Add(key);
                            continue; // hold off until enough frames are buffered - see JitterTargetDepth
                        }
                    }

                    // The frame is dequeued even for a talker at volume 0, so their queue keeps
                    // draining instead of filling to the cap.
                    var frame = rx.Frames.Dequeue();
                    if (rx.Frames.Count == 0) rx.Primed = false; // empty buffer re-enters pre-roll state

                    // A talker turned all the way down adds nothing to the mix.
                    var gain = VolumeOf(key);
                    if (gain <= 0) continue;

                    mix ??= new int[FrameSizeSamples];
                    // Summed in int so several talkers can't wrap a short. Two samples of 30000
                    // make 60000, which the clamp below turns into 32767.
                    for (var i = 0; i < frame.Length; i++) mix[i] += (int)(frame[i] * gain);
                    maxLen = Math.Max(maxLen, frame.Length);
                }
                if (idle != null)
                    foreach (var key in idle) _incoming.Remove(key);
            }

            if (mix == null) return;

            // Sized to the longest frame mixed; shorter, partly decoded frames leave the rest of
            // the mix at 0. Bytes go out low byte first, matching the 16-bit Format the buffer was
            // made with.
            var outBuf = new byte[maxLen * 2];
            for (var i = 0; i < maxLen; i++)
            {
                var sample = (short)Math.Clamp(mix[i], short.MinValue, short.MaxValue);
                outBuf[i * 2] = (byte)(sample & 0xFF);
                outBuf[i * 2 + 1] = (byte)((sample >> 8) & 0xFF);
            }
            _playbackBuffer?.AddSamples(outBuf, 0, outBuf.Length);
        }

        public void Disconnect()
        {
            StopCapture();
            _isConnected = false;
            _cts?.Cancel();
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            _jitterTimer?.Dispose();
            _jitterTimer = null;
            OnDeviceThread("closing the speakers", () =>
            {
                _waveOut?.Stop();
                _waveOut?.Dispose();
                _waveOut = null;
            });
            // Closing the socket ends a pending receive; with _udpClient null, SendPacket returns
            // at once.
            _udpClient?.Close(); // unblocks the receive loop
            _udpClient = null;
            lock (_jitterLock) _incoming.Clear();
            _lastSequenceBySender.Clear();
            // This also clears the secure flag, so the next ConnectAsync decides afresh.
            ClearVoiceSession(); // a key is per connection
        }

        public void Dispose()
        {
            // Unregistered before the enumerator is disposed, so Windows stops calling into the
            // watcher first.
            try { if (_deviceWatcher != null) _deviceEvents?.UnregisterEndpointNotificationCallback(_deviceWatcher); }
            catch { }
            _deviceSettle?.Dispose();
            _deviceEvents?.Dispose();
            Disconnect();
            // Give the queued device work up to a second to finish, then stop taking more.
            using var done = new ManualResetEventSlim();
            // The device thread runs work in order, so when this runs, everything queued before
            // it, the speaker close included, is done.
            OnDeviceThread("finishing", () => done.Set());
            done.Wait(TimeSpan.FromSeconds(1));
            // Work already queued still runs; the loop ends once the queue is empty.
            _deviceWork.CompleteAdding();
        }

        private readonly List<short> _pendingSamples = [];

        /// <summary>
        /// Starting from the clock instead of 0 means a client that reconnects starts above the
        /// numbers it sent before. The clock gains 62.5 a second, more than the roughly 50 frames a
        /// second a talker sends, so other clients' late window doesn't mute it. The cast keeps
        /// only the low 32 bits; wrap-around is harmless because receivers compare by unsigned
        /// difference.
        /// </summary>
        private uint _sendSequence = (uint)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 16);
        // Written by the receive loop and cleared by Disconnect, on different threads.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, uint> _lastSequenceBySender = new(StringComparer.OrdinalIgnoreCase);

        // The call's voice encryption - see VoiceCrypto. The keys stay null until SetVoiceSession.
        private readonly object _cryptoLock = new();
        private bool _secure;
        private uint _voiceSessionId;
        private AesGcm _sealKey, _openKey;
        private ulong _sealCounter;
        private ReplayWindow _replay;

        private const uint SequenceLateWindow = 500; // a datagram up to this far behind the latest is stale or a duplicate
        private const int MaxQueuedFrames = 15; // 300ms at 20ms/frame
        private const int JitterTargetDepth = 3; // frames buffered before a talker starts playing

        // A talker with nothing queued for this long is forgotten.
        private static readonly TimeSpan IncomingVoiceIdle = TimeSpan.FromSeconds(30);
        private readonly Dictionary<string, IncomingVoice> _incoming = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _jitterLock = new();

        // One decoder and frame queue per talker, created on their first packet.
        sealed class IncomingVoice
        {
            public bool Primed;
            public readonly OpusDecoder Decoder = new OpusDecoder(Format.SampleRate, Format.Channels);
            public readonly Queue<short[]> Frames = new();
            public DateTime LastFrameUtc = DateTime.UtcNow;
        }
        private volatile bool _echoCancellation = true;
        private volatile bool _noiseReduction;
        private MicDenoiser _denoiser;
        private string _inputDeviceName; // remembered past a stop/start, so a device change while the
        private string _outputDeviceName; // call is running knows what to switch to
        private long _framesMixed;
        private int _mixing; // 0/1 - overlap guard, because a slow tick no longer just waits its turn
        private const int MostFramesPerTick = 5; // catch up at most this many frames in one tick

        private readonly Stopwatch _mixClock = new();
        private EchoCancellingMic _aecMic;
        private Thread _deviceThread;                 // created on first use

        private UdpClient _udpClient;
        private IPEndPoint _serverEndPoint;
        private CancellationTokenSource _cts;
        private bool _isConnected;
        private WaveInEvent _waveIn;
        private WaveOutEvent _waveOut;
        private BufferedWaveProvider _playbackBuffer;
        private OpusEncoder _encoder;
        private string _currentChannel;

        public static readonly WaveFormat Format = new(16000, 16, 1);
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(3);
        private const int FrameSizeSamples = 320;
        public const float MaxUserVolume = 2.0f;
        private System.Threading.Timer _jitterTimer;
        private System.Threading.Timer _heartbeatTimer;
        private MMDeviceEnumerator _deviceEvents;
        private AudioDeviceWatcher _deviceWatcher;
        private System.Threading.Timer _deviceSettle; // waits for a burst of device notifications to end
        private HashSet<string> _knownMicrophones;    // the microphones seen at the last look
    }
}
