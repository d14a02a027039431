// MIVOVO's screen-share sound: an AudioWorklet that plays this PC's sound as it arrives from
// StreamRelay's WebSocket — 48 kHz 16-bit stereo PCM, left and right interleaved. stream.js
// posts each binary message (an ArrayBuffer) to this node's port; the node's output goes to
// the MediaStream that the share publishes as its sound.

const START_FRAMES = 2400;   // 50 ms waiting before playing (again), to ride out uneven chunks
const MOST_FRAMES = 9600;    // past 200 ms waiting, the oldest sound is dropped to catch up

class PcmPlayer extends AudioWorkletProcessor {
  constructor() {
    super();
    this.chunks = [];     // Int16Arrays, oldest first
    this.offset = 0;      // samples of chunks[0] already played
    this.waiting = 0;     // frames not played yet
    this.playing = false;
    this.port.onmessage = (event) => this.add(event.data);
  }

  add(buffer) {
    const samples = new Int16Array(buffer, 0, buffer.byteLength >> 2 << 1);   // whole frames only
    if (samples.length === 0) return;
    this.chunks.push(samples);
    this.waiting += samples.length / 2;
    while (this.waiting > MOST_FRAMES && this.chunks.length > 1) {
      this.waiting -= (this.chunks.shift().length - this.offset) / 2;
      this.offset = 0;
    }
  }

  process(inputs, outputs) {
    const left = outputs[0][0];
    const right = outputs[0][1] || left;
    if (!this.playing) {
      if (this.waiting < START_FRAMES) return true;   // silence until enough has come
      this.playing = true;
    }
    for (let i = 0; i < left.length; i++) {
      const chunk = this.chunks[0];
      if (!chunk) {
        this.playing = false;   // ran dry: wait for START_FRAMES again
        break;
      }
      left[i] = chunk[this.offset] / 32768;
      right[i] = chunk[this.offset + 1] / 32768;
      this.offset += 2;
      this.waiting--;
      if (this.offset >= chunk.length) {
        this.chunks.shift();
        this.offset = 0;
      }
    }
    return true;
  }
}

registerProcessor("mivovo-pcm", PcmPlayer);
