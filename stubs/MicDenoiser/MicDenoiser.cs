// STAND-IN for MIVOVO's RNNoise microphone denoiser, whose network and model data are not in this
// code (see src/Services/Denoise/RnNoiseModel.cs). It keeps the real one's shape for its
// callers - 10 ms frames in, 16 kHz samples out, a guess at whether somebody is talking - and passes
// the sound through without removing any noise.

namespace Mivovo.Services.Denoise;

/// <summary>Stand-in for the RNNoise denoiser: frames and resamples the microphone, removes nothing.</summary>
public sealed class MicDenoiser
{
    private const int Frame48k = 480;        // RNNoise's 10 ms frame at 48 kHz...
    private const int Frame16k = 160;        // ...and at 16 kHz, the call's rate
    private const double TalkingRms = 328;   // about -40 dBFS

    private readonly short[] _frame = new short[Frame48k];
    private int _frameSize = Frame48k;
    private int _filled;                     // samples of a partial frame held over to the next call

    /// <summary>Whether the last whole frame was loud enough to be somebody talking.</summary>
    public bool TalkingNow { get; private set; }

    /// <summary>48 kHz 16-bit mono little-endian bytes in; 16 kHz samples appended for each whole frame.</summary>
    public void Process(byte[] buffer, int bytes, List<short> output)
    {
        for (var i = 0; i + 1 < bytes; i += 2)
            Take((short)(buffer[i] | (buffer[i + 1] << 8)), Frame48k, output);
    }

    /// <summary>16 kHz samples in; appended unchanged for each whole frame.</summary>
    public void Process16k(short[] samples, int count, List<short> output)
    {
        for (var i = 0; i < count; i++) Take(samples[i], Frame16k, output);
    }

    /// <summary>Forgets the samples held over from the last call.</summary>
    public void DropPartialFrame() => _filled = 0;

    private void Take(short sample, int frameSize, List<short> output)
    {
        if (frameSize != _frameSize)
        {
            _frameSize = frameSize;
            _filled = 0;
        }
        _frame[_filled++] = sample;
        if (_filled < frameSize) return;
        _filled = 0;

        // To 16 kHz: each sample out is the mean of three in (of one, already at 16 kHz).
        var step = frameSize / Frame16k;
        var energy = 0.0;
        for (var i = 0; i < frameSize; i += step)
        {
            var sum = 0;
            for (var j = 0; j < step; j++) sum += _frame[i + j];
            var s = (short)(sum / step);
            output.Add(s);
            energy += (double)s * s;
        }
        TalkingNow = Math.Sqrt(energy / Frame16k) > TalkingRms;
    }
}
