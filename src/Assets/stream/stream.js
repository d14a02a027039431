// MIVOVO's screen-share page. StreamRelay serves it on loopback; StreamWindow shows it in a
// WebView2 and talks to it in web messages, each a JSON object with a "type" (StreamWindow.cs
// describes them all):
//   to the page:   start {mode, name, channel, serverUrl, soundUrl, maxHeight, fps, volume, outputDevice},
//                  pass {url, token, streamerIdentity, channel}, stopped
//   from the page: ready, picked, ended, volume {value}, log {text}
//
// "share": the person picks a screen or a window; once the pass is here the page joins the
// LiveKit room and publishes the picture, and this PC's sound from soundUrl.
// "watch": the page joins the room and shows the picture and plays the sound of the
// participant pass.streamerIdentity.
//
// The room is reached through serverUrl (StreamRelay, which carries /rtc... on to the MIVOVO
// service), never through the pass's url.
"use strict";

const LK = window.LivekitClient;   // livekit-client's UMD build, put beside the page by the build
const webview = window.chrome && window.chrome.webview;

const $ = (id) => document.getElementById(id);
const ui = {
  video: $("video"), audio: $("audio"),
  notice: $("notice"), heading: $("heading"), message: $("message"), pick: $("pick"), unmute: $("unmute"),
  title: $("title"), state: $("state"), volumeBox: $("volumeBox"), volume: $("volume"),
  volumeText: $("volumeText"), stop: $("stop"),
};

let start = null;      // the "start" message
let pass = null;       // the "pass" message
let picked = null;     // share: the picked screen's video track
let room = null;       // the LiveKit room, once joining
let joined = false;    // the room was joined
let leaving = false;   // the page is leaving the room on purpose
let over = false;      // nothing more will happen: the stream has ended or failed
let ended = false;     // "ended" has gone to the window
let sound = null;      // share: {context, ready, socket} for this PC's sound

// ---------- talking to the window ----------

function post(message) {
  if (webview) webview.postMessage(message);
  else console.log("to the window:", message);
}

function log(text) {
  console.log(text);
  post({ type: "log", text: text });
}

function onMessage(message) {
  if (typeof message === "string") message = JSON.parse(message);
  switch (message && message.type) {
    case "start": begin(message); break;
    case "pass": pass = message; usePass(); break;
    case "stopped": streamerStopped(); break;
  }
}

// ---------- what the page shows ----------

/** The message in the middle of the window; an empty heading hides it. */
function say(heading, message, isError) {
  ui.notice.hidden = !heading;
  ui.notice.classList.toggle("error", !!isError);
  ui.heading.textContent = heading;
  ui.message.textContent = message || "";
}

/** The line in the bar; each change goes to MIVOVO's log too. */
function setState(text) {
  ui.state.textContent = text;
  if (text) log(text);
}

/** Something went wrong for good: say so, log it, and offer to close the window. */
function fail(text) {
  over = true;
  say("Screen share", text, true);
  log(text);
  ui.pick.hidden = true;
  showPicture(false);
  ui.state.textContent = "";
  ui.stop.textContent = "Close";
  ui.stop.hidden = false;
  stopCapture();
}

function showPicture(playing) {
  ui.video.hidden = !playing;
  document.body.classList.toggle("playing", playing);
}

function errorText(error) {
  return (error && (error.message || error.name)) || String(error);
}

// ---------- start ----------

function begin(message) {
  if (start) return;   // the window answers every "ready"; the first start is the one
  start = message;
  if (!LK) {
    fail("LiveKit is missing: livekit-client.umd.js isn't beside this page (MIVOVO's build fetches it with npm), so screen sharing can't start.");
    return;
  }
  LK.setLogLevel(LK.LogLevel.warn);
  LK.setLogExtension((level, text) => {
    if (level >= LK.LogLevel.warn) log("livekit: " + text);
  });

  if (start.mode === "share") {
    document.title = "Sharing your screen";
    ui.title.textContent = `${start.name} in ${start.channel}`;
    say("Share your screen",
      `Pick a screen or a window to share in ${start.channel}, up to ${start.maxHeight} pixels high at ${start.fps} frames a second.`);
    ui.pick.hidden = false;
  } else {
    document.title = `${start.name}'s screen`;
    ui.title.textContent = `${start.name}'s screen`;
    say(`${start.name}'s screen`, "Waiting for the stream…");
    setUpVolume(start.volume);
    chooseOutput(start.outputDevice);
  }
  usePass();
}

/** The pass is used once both it and the start are here (and, sharing, something is picked). */
function usePass() {
  if (!start || !pass || !LK || room || over) return;
  if (start.mode === "share" && !picked) return;
  if (!pass.token || !pass.url) {
    fail("Couldn't reach the screen-share server: this MIVOVO service has none set up.");
    return;
  }
  join();
}

async function join() {
  room = new LK.Room({ adaptiveStream: false, dynacast: start.mode === "share" });
  room.on(LK.RoomEvent.Disconnected, onDisconnected);
  room.on(LK.RoomEvent.Reconnecting, () => setState("Connection lost, reconnecting…"));
  room.on(LK.RoomEvent.Reconnected, () => setState("Reconnected"));
  if (start.mode === "watch") {
    room.on(LK.RoomEvent.TrackPublished, subscribe);
    room.on(LK.RoomEvent.TrackSubscribed, onTrack);
    room.on(LK.RoomEvent.TrackUnsubscribed, onTrackGone);
    room.on(LK.RoomEvent.TrackSubscriptionFailed, (sid, participant, error) =>
      log(`couldn't receive track ${sid}: ${errorText(error)}`));
    room.on(LK.RoomEvent.ParticipantConnected, (participant) => {
      if (participant.identity === pass.streamerIdentity) setState(`${start.name} is here`);
    });
    room.on(LK.RoomEvent.ParticipantDisconnected, (participant) => {
      if (participant.identity === pass.streamerIdentity) setState(`${start.name} left the room`);
    });
    room.on(LK.RoomEvent.AudioPlaybackStatusChanged, () => { ui.unmute.hidden = room.canPlaybackAudio; });
  }

  setState("Connecting to the screen-share server…");
  try {
    await room.connect(start.serverUrl, pass.token, { autoSubscribe: false });
  } catch (error) {
    room = null;
    if (!over) fail("Couldn't reach the screen-share server: " + errorText(error));
    return;
  }
  joined = true;
  if (over) { leave(); return; }   // the stream ended while joining
  log(`joined room ${room.name} as ${room.localParticipant.identity}`);

  if (start.mode === "share") {
    await publishPicture();
  } else {
    const streamer = room.remoteParticipants.get(pass.streamerIdentity);
    if (streamer) streamer.trackPublications.forEach((publication) => subscribe(publication, streamer));
    setState(streamer ? `Joined, waiting for ${start.name}'s picture…` : `Joined, waiting for ${start.name}…`);
  }
}

function onDisconnected(reason) {
  const name = LK.DisconnectReason[reason] || reason || "no reason given";
  if (leaving) return;
  log(`left the room (${name})`);
  if (joined) end();   // the room is gone: so is the stream
}

/** Leaves the room quietly (the window stays open). */
function leave() {
  if (!room) return;
  leaving = true;
  room.disconnect().catch(() => {});
}

/** The stream is over: let go of everything and tell the window, which closes. */
async function end() {
  if (ended) return;
  ended = true;
  over = true;
  stopCapture();
  if (room) {
    leaving = true;
    try { await room.disconnect(); } catch { /* gone already */ }
  }
  post({ type: "ended" });
}

// ---------- share ----------

async function pickScreen() {
  ui.pick.disabled = true;
  prepareSound();   // inside the click, so that the sound may start
  let stream;
  try {
    stream = await navigator.mediaDevices.getDisplayMedia({
      video: {
        height: { ideal: start.maxHeight, max: start.maxHeight },
        frameRate: { ideal: start.fps, max: start.fps },
      },
      audio: false,
    });
  } catch (error) {
    if (error.name === "NotAllowedError") {
      log("the picker was cancelled");
      end();
    } else {
      ui.pick.disabled = false;
      say("Share your screen", "Couldn't capture the screen: " + errorText(error), true);
      log("couldn't capture the screen: " + errorText(error));
    }
    return;
  }

  picked = stream.getVideoTracks()[0];
  picked.addEventListener("ended", () => {
    log("the shared screen or window has gone");
    end();
  });
  const settings = picked.getSettings();
  log(`picked ${picked.label || "a screen"}: ${settings.width}x${settings.height} at ${settings.frameRate} fps`);

  ui.pick.hidden = true;
  ui.stop.hidden = false;
  say("", "");
  ui.video.srcObject = new MediaStream([picked]);   // a preview of what is shared
  showPicture(true);
  setState("Waiting for the server's pass…");
  post({ type: "picked" });
  usePass();
}

async function publishPicture() {
  const settings = picked.getSettings();
  const height = settings.height || start.maxHeight;
  const width = settings.width || Math.round(height * 16 / 9);
  const bitrate = Math.min(8000000, Math.max(1500000, width * height * start.fps * 0.08));
  try {
    await room.localParticipant.publishTrack(picked, {
      source: LK.Track.Source.ScreenShare,
      name: "screen",
      simulcast: false,
      screenShareEncoding: { maxBitrate: Math.round(bitrate), maxFramerate: start.fps },
    });
  } catch (error) {
    fail("Couldn't send the picture to the screen-share server: " + errorText(error));
    return;
  }
  setState(`Live in ${start.channel}`);
  openSound();
}

function stopCapture() {
  if (picked) picked.stop();
  if (sound) {
    if (sound.socket) sound.socket.close();
    sound.context.close().catch(() => {});
    sound = null;
  }
}

// ---------- share: this PC's sound ----------

/** The AudioContext for the PC's sound, made in the click that picks (a context made
 *  without one may stay silent). */
function prepareSound() {
  if (sound || !start.soundUrl) return;
  const context = new AudioContext({ sampleRate: 48000 });
  context.resume().catch(() => {});
  const ready = context.audioWorklet.addModule("sound-worklet.js");
  ready.catch(() => {});   // reported by openSound, if it is still wanted
  sound = { context: context, ready: ready, socket: null };
}

/** Listens to the PC's sound and, once some arrives, publishes it with the picture. */
async function openSound() {
  const mine = sound;
  if (!mine) return;
  try {
    await mine.ready;
  } catch (error) {
    log("sharing without sound: the sound worklet didn't load: " + errorText(error));
    return;
  }
  if (sound !== mine) return;   // stopped meanwhile

  const player = new AudioWorkletNode(mine.context, "mivovo-pcm", { numberOfInputs: 0, outputChannelCount: [2] });
  const output = mine.context.createMediaStreamDestination();
  player.connect(output);

  let published = false;
  const socket = new WebSocket(start.soundUrl);
  socket.binaryType = "arraybuffer";
  mine.socket = socket;
  socket.onmessage = (event) => {
    if (!(event.data instanceof ArrayBuffer)) return;
    player.port.postMessage(event.data, [event.data]);
    if (!published) {
      published = true;
      publishSound(output.stream.getAudioTracks()[0]);
    }
  };
  socket.onerror = () => log("the PC's sound couldn't be reached");
  socket.onclose = () => { if (!over) log("the PC's sound has stopped"); };
}

async function publishSound(track) {
  if (!room || over) return;
  try {
    await room.localParticipant.publishTrack(track, {
      source: LK.Track.Source.ScreenShareAudio,
      name: "screen sound",
      audioPreset: LK.AudioPresets.musicHighQualityStereo,
      forceStereo: true,
      dtx: false,
    });
    log("sharing the PC's sound");
  } catch (error) {
    log("sharing without sound: " + errorText(error));
  }
}

// ---------- watch ----------

function subscribe(publication, participant) {
  if (participant.identity === pass.streamerIdentity) publication.setSubscribed(true);
}

function onTrack(track, publication, participant) {
  if (participant.identity !== pass.streamerIdentity || over) return;
  if (track.kind === "video") {
    track.attach(ui.video);
    say("", "");
    showPicture(true);
    setState(`Watching ${start.name}`);
  } else if (track.kind === "audio") {
    track.attach(ui.audio);
    ui.audio.volume = ui.volume.value / 100;
    ui.unmute.hidden = room.canPlaybackAudio;
    log(`playing ${start.name}'s sound`);
  }
}

function onTrackGone(track, publication, participant) {
  if (participant.identity !== pass.streamerIdentity) return;
  track.detach();
  if (track.kind === "video" && !over) {
    showPicture(false);
    say(`${start.name}'s screen`, "The picture has stopped; waiting for it to come back…");
  }
}

function streamerStopped() {
  over = true;
  say("The stream has ended", `${start ? start.name : "The streamer"} has stopped sharing.`);
  showPicture(false);
  ui.volumeBox.hidden = true;
  ui.unmute.hidden = true;
  setState("");
  log("the stream has ended");
  leave();
}

function setUpVolume(volume) {
  const value = Math.max(0, Math.min(100, Math.round(Number(volume)))) || 0;
  ui.volume.value = value;
  ui.volumeText.textContent = value;
  ui.audio.volume = value / 100;
  ui.volumeBox.hidden = false;
}

/** Plays on the output named outputDevice where the browser lets the page find and choose it. */
async function chooseOutput(name) {
  name = (name || "").trim();
  if (!name || name === "Default") return;
  if (typeof ui.audio.setSinkId !== "function" || !navigator.mediaDevices || !navigator.mediaDevices.enumerateDevices) {
    log(`can't choose the output "${name}" here; playing on the default one`);
    return;
  }
  let outputs = [];
  try {
    outputs = (await navigator.mediaDevices.enumerateDevices()).filter((device) =>
      device.kind === "audiooutput" && device.label && device.deviceId !== "default" && device.deviceId !== "communications");
  } catch (error) {
    log("couldn't list the outputs: " + errorText(error));
  }
  // Windows' short device names (31 characters at most) are the start of the full ones.
  const output = outputs.find((device) => device.label === name) || outputs.find((device) => device.label.startsWith(name));
  if (!output) {
    log(`the output "${name}" isn't among those this page can see; playing on the default one`);
    return;
  }
  try {
    await ui.audio.setSinkId(output.deviceId);
    log(`playing on ${output.label}`);
  } catch (error) {
    log(`couldn't play on ${output.label}: ${errorText(error)}; playing on the default one`);
  }
}

// ---------- wiring ----------

ui.pick.addEventListener("click", pickScreen);
ui.stop.addEventListener("click", end);
ui.unmute.addEventListener("click", () => {
  if (room) room.startAudio().catch((error) => log("the sound still won't play: " + errorText(error)));
  ui.audio.play().catch(() => {});
  ui.unmute.hidden = true;
});
ui.volume.addEventListener("input", () => {
  ui.volumeText.textContent = ui.volume.value;
  ui.audio.volume = ui.volume.value / 100;
});
ui.volume.addEventListener("change", () => post({ type: "volume", value: Number(ui.volume.value) }));

window.addEventListener("error", (event) => log("page error: " + event.message));
window.addEventListener("unhandledrejection", (event) => log("page error: " + errorText(event.reason)));

if (webview) {
  webview.addEventListener("message", (event) => onMessage(event.data));
  post({ type: "ready" });
} else {
  say("Screen share", "This page runs inside MIVOVO's screen-share window.", true);
}
