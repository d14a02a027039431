using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace Mivovo.Services;

/// <summary>
/// Tells the log where a freeze is, while one is happening.
///
/// A window that has stopped responding throws nothing and reports nothing.
/// So this asks the window, from a thread of its own, whether it is still
/// answering. If it has not answered within five seconds the log names the
/// step that was under way and how long ago it started; after that it says
/// so again at 20 seconds and every fifteen seconds more, and once the window
/// answers again, it logs how long it was gone.
///
/// The thread is its own because asking through the window's own dispatcher,
/// or a timer running inside it, would only ask whether the thing being asked
/// is busy.
/// </summary>
internal static class FreezeWatch
{
    private static volatile string _step = "starting up";
    private static long _stepAtMs = Environment.TickCount64;
    private static Thread? _thread;

    /// <summary>
    /// Records what is about to be done and might not come back from, so a
    /// freeze can be traced to the step that was under way.
    /// </summary>
    public static void Step(string what)
    {
        _step = what;
        Interlocked.Exchange(ref _stepAtMs, Environment.TickCount64);
    }

    public static void Start(Dispatcher window)
    {
        // A second call is ignored, so at most one watcher thread runs.
        if (_thread is not null) return;
        // A background thread, so it does not keep the process alive once the app exits.
        _thread = new Thread(() => Watch(window)) { IsBackground = true, Name = "MIVOVO freeze watch" };
        _thread.Start();
    }

    private static void Watch(Dispatcher window)
    {
        while (!window.HasShutdownStarted)
        {
            using var answered = new ManualResetEventSlim();
            // The event is set only when the window's dispatcher gets round to running this, and
            // that delay is the whole test.
            try { window.BeginInvoke(() => answered.Set()); }
            catch { return; }             // the window is gone; so is this

            if (!answered.Wait(5000))
            {
                var sw = Stopwatch.StartNew();
                var step = _step;          // captured now: it may not stay that way
                // Interlocked.Read, because Step may be writing this 64-bit field at the same
                // moment and a 32-bit process could otherwise read it half-updated.
                var stepAge = (Environment.TickCount64 - Interlocked.Read(ref _stepAtMs)) / 1000.0;
                AudioDebugLog.Write($"[Freeze] The window has stopped responding (5 s so far). Last step: {step} " +
                                    $"(started {stepAge:0.0} s ago).");

                var next = 20;
                while (!answered.Wait(1000))
                {
                    if (window.HasShutdownStarted) return;
                    // sw starts 5 s into the freeze, hence the +5. For example, at sw 15 s the
                    // total is 20 s, so "20 s" is logged and next becomes 35.
                    if (sw.Elapsed.TotalSeconds + 5 >= next)
                    {
                        AudioDebugLog.Write($"[Freeze] Still not responding ({next} s). Last step: {_step}");
                        next += 15;
                    }
                }
                AudioDebugLog.Write($"[Freeze] Responding again after {sw.Elapsed.TotalSeconds + 5:0} s.");
            }
            // One second between questions, so a healthy window is asked about once a second.
            Thread.Sleep(1000);            // and again, from the top
        }
    }
}
