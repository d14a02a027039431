namespace Mivovo.Services;

/// <summary>
/// The microphone's volume control, and the thing stopping somebody with a shouty microphone
/// from being louder than everybody else.
///
/// Everything out of the microphone runs through one of these between the audio source and
/// the speakers, for the test button and for a call alike. It has three jobs.
///
///   - A steady volume, a plain multiplier the person sets, so that somebody whose
///     microphone is faint can be boosted and somebody whose microphone is shouty can be
///     turned down.
///
///   - Automatic gain: it works out how loud the person is being while they are actually
///     talking and moves the gain towards the same place, slowly enough that it is not
///     audibly pumping, and quickly enough that a person who has just leaned across the
///     desk does not hammer the top of the expected range.
///
///   - And a soft limiter on the end of it, so that a loud moment is held under the
///     ceiling rather than clipped.
///
/// Everything is in decibels because a person's hearing is, and a gain of 'two' is not twice
/// as loud.
/// </summary>
public sealed class MicGain
{
    /// <summary>What you want the speaking voice to arrive at, in dBFS - about -18 is a healthy level for
    /// a voice, and leaves a lot of room before the 0 dB ceiling for laughter and shouting.</summary>
    public const float TargetDb  = -18f;
    private const float MaxGainDb = 14f;   // a quiet mic, not an infinite one
    private const float MinGainDb = -10f;  // and a shouty one can still be turned right down

    private const float RiseDbPerFrame = 0.12f;  // up is gentle...
    private const float FallDbPerFrame = 1.0f;   // ...and down is not, or the first shout wins

    /// <summary>About -1 dBFS, in samples - the ceiling the limiter will never cross.</summary>
    private const float LimitLevel = 29162.629f;

    private float _appliedDb;

    /// <summary>Whether the gain follows the person's voice. Off is just the steady volume,
    /// with no automatic gain.</summary>
    public bool Automatic { get; set; } = true;

    /// <summary>A linear multiplier on top of whatever gain is wanted - scale in the settings.</summary>
    public float Volume { get; set; } = 1f;

    /// <summary>What the automatic gain has settled on, in dB. Read it for the gauge.</summary>
    public float GainDb { get; set; }

    /// <summary>Whether the last buffer was judged to be the person talking.</summary>
    public bool LastWasSpeech { get; private set; }

    private float _speechDb = float.NaN;   // how loud this person's voice generally is
    private float _roomDb   = -60f;        // how loud the room is when they are saying nothing
    private float _limiterGain = 1f;

    /// <summary>Turns a buffer of microphone samples into what should be played and sent. In
    /// place - these buffers come around many times a second and there is no reason to
    /// allocate one each time.</summary>
    /// <param name="speaking">The noise filter's judgement of whether the person is talking,
    ///                    if it made one. Null falls back to judging by level,
    ///                    for the mic test and a machine without the filter.</param>
    public void Process(short[] buffer, int count, bool? speaking)
    {
        // An empty buffer changes no state.
        if (count <= 0) return;
        // GainDb can be set from outside, so it is pulled back into range before use.
        GainDb = Math.Clamp(GainDb, MinGainDb, MaxGainDb);

        var sum = 0.0;
        for (var i = 0; i < count; i++) sum += (double)buffer[i] * buffer[i];
        // This is the mean square against full scale: a full-scale square wave is 0 dB and a
        // steady 3,277 is about -20 dB. The 1e-12 floor makes silence -120 dB rather than minus
        // infinity.
        var levelDb = (float)(10 * Math.Log10(sum / count / (32768.0 * 32768.0) + 1e-12));

        // The rates below are per 320 samples, so a 960-sample buffer counts as 3 frames and moves
        // three times as far.
        var frames = count / 320f;   // the gain settles the same amount in wall-clock time whatever the buffer size
        // Anything at or below -65 dB is never speech, whatever the filter said.
        var talking = (speaking ?? JudgeByLevel(levelDb, frames)) && levelDb > -65f;
        LastWasSpeech = talking;

        // A level more than 20 dB under the learned voice is left out, so trailing breaths do not
        // drag the voice level down.
        var adjust = Automatic && talking && (float.IsNaN(_speechDb) || levelDb > _speechDb - 20f);
        if (adjust) {
            if (float.IsNaN(_speechDb)) _speechDb = levelDb;   // start from this person's first words, not from nowhere

            // a shout is believed quickly and a quiet passage slowly, so the level does not breathe:
            var step = levelDb > _speechDb ? 0.25f : 0.04f;
            // Capped at 1, so a large buffer lands on the new level and never overshoots it.
            _speechDb += (levelDb - _speechDb) * Math.Min(1f, step * frames);

            // For example, a voice at -30 dB wants +12 dB, while one at -5 dB wants -13, which is
            // clamped to -10.
            var wanted = Math.Clamp(TargetDb - _speechDb, MinGainDb, MaxGainDb);
            GainDb = wanted > GainDb ? Math.Min(wanted, GainDb + RiseDbPerFrame * frames)
                                     : Math.Max(wanted, GainDb - FallDbPerFrame * frames);
        }

        // While nobody is talking a boost is dropped, so the room's noise is not turned up
        // along with the voice; a cut is kept.
        var wantedDb = Automatic ? (talking ? GainDb : Math.Min(GainDb, 0f)) : 0f;

        // The gain as it finishes at the end of this buffer, taken where it starts and moved
        // to there rather than jumping - a jump becomes a click. A small move in any one
        // buffer, because these go past about fifty times a second and a person does not hear
        // a few decibels arriving slowly over a few hundredths of a second at all.
        var from = _appliedDb;
        // The applied gain moves at most 3 dB per frame in either direction.
        var slew = 3f * frames;
        _appliedDb = Math.Clamp(wantedDb, _appliedDb - slew, _appliedDb + slew);

        // Volume is held to 0-2, which is at most about +6 dB.
        var oldGain  = (float)Math.Pow(10, from     / 20f) * Math.Clamp(Volume, 0f, 2f);
        var newGain  = (float)Math.Pow(10, _appliedDb / 20f) * Math.Clamp(Volume, 0f, 2f);

        // What this buffer would have come out at, to find out whether the peak of it
        // survives.
        float peak = 0;
        for (var i = 0; i < count; i++) {
            // The ramp runs between the two gains, so the larger of them bounds every sample.
            var s = Math.Abs(buffer[i] * Math.Max(newGain, oldGain));
            if (s > peak) peak = s;
        }

        // For example, a peak of 40,000 wants a gain of about 0.73.
        var want    = peak > LimitLevel ? LimitLevel / peak : 1f;
        var oldLim  = _limiterGain;
        // Release is 0.24 dB per frame, since a factor of 10^0.012 is 20 x 0.012 dB.
        var newLim  = want < _limiterGain
            ? want                                     // down at once - a loud sound has to be held
            : Math.Min(want, _limiterGain * (float)Math.Pow(10, 0.012 * frames)); // and up slowly, no further than wanted
        _limiterGain = newLim;

        // unity gain and no limiting leaves the buffer as it is:
        if (newGain == 1f && oldGain == 1f && oldLim == 1f && newLim == 1f) return;

        for (var i = 0; i < count; i++)
        {
            // one buffer's gain moving, not stepping:
            var gain = oldGain + (newGain - oldGain) * (i + 1) / count;
            var lim  = oldLim  + (newLim  - oldLim)  * (i + 1) / count;
            if (newLim < oldLim) lim = newLim;   // a hold applies at once - the move is for letting go
            var v = buffer[i] * gain * lim;
            // Clamped before the cast, so a value past the 16-bit range is held at the limit.
            buffer[i] = (short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue);
        }
    }

    /// <summary>Speech against the room, from the energy alone, for the mic test and any
    /// machine that did not start the filter: a buffer counts as speech when it is clearly
    /// above the quietest the room has lately been.</summary>
    private bool JudgeByLevel(float levelDb, float frames)
    {
        // how quiet it goes when nobody is talking, learned as it happens - and quick to believe a
        // quieter moment, or the first breath out would sit about as high as the words did:
        if (levelDb < _roomDb) _roomDb = levelDb;
        else _roomDb += 0.02f * frames;

        // speech should be clearly above the room, not only out of it - breath, chair, and a
        // keyboard a few desks away all sit within a few decibels of the room:
        return levelDb > _roomDb + 12f && levelDb > -55f;
    }
}
