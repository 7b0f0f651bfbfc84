/*
 * Runs the terminal ping on a thread-pool timer and turns a run of failures into a single warning
 * callback. Start replaces any earlier timer and clears the count, and Stop disposes the timer.
 * Pause and Resume only flip a flag that each tick checks. _sync guards the timer, the failure
 * count and the warned flag, while _pinging keeps ticks from overlapping when a ping outlasts the
 * interval.
 */
using System;
using System.Threading;

namespace NordeTia
{
    /// <summary>
    /// Pings the terminal every IntervalSecs unless paused. After MaxFailures failed pings in a
    /// row it calls warn once for that run of failures; a good ping resets the count.
    /// </summary>
    internal class TerminalMonitor
    {
        private readonly PaymentProcessor _processor;
        private readonly Action<string> _warn;
        private readonly object _sync = new object();
        private Timer _timer;
        private volatile bool _paused;
        private int _failures;
        private bool _warned;
        private int _pinging;

        public int IntervalSecs { get; set; }
        public int MaxFailures  { get; set; }

        public TerminalMonitor(PaymentProcessor processor, Action<string> warn)
        {
            _processor = processor;
            _warn = warn;
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_timer != null) _timer.Dispose();
                ResetFailures();
                _paused = false;
                // An IntervalSecs below 1 counts as 1, so 0 gives a 1000 ms period. The first tick
                // comes after one full period, not at once.
                int ms = Math.Max(1, IntervalSecs) * 1000;
                _timer = new Timer(_ => Tick(), null, ms, ms);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_timer != null) _timer.Dispose();
                _timer = null;
            }
        }

        public void Pause()  { _paused = true; }
        public void Resume() { _paused = false; }

        public void ResetFailures()
        {
            lock (_sync)
            {
                _failures = 0;
                _warned = false;
            }
        }

        private void Tick()
        {
            // If the previous tick is still pinging, the exchange returns 1 and this tick is
            // dropped. The ping itself runs outside _sync, so Start, Stop and ResetFailures don't
            // wait on a slow terminal.
            if (_paused || Interlocked.Exchange(ref _pinging, 1) == 1) return;
            try
            {
                BriteViaApiResult r = _processor.Ping();
                string message = null;
                lock (_sync)
                {
                    // The state is checked again after the ping: a Stop or Pause that arrived
                    // during it discards the result, so no count and no warning follow from it.
                    if (_timer == null || _paused) return;
                    if (r.Success) { ResetFailures(); return; }
                    _failures++;
                    PluginLogger.Warn("Terminal ping failed (" + _failures + "): " + r.ErrorMessage);
                    // With MaxFailures 3, the third failure in a row warns, and later failures
                    // only log until a good ping or ResetFailures clears _warned. A MaxFailures of
                    // 0 or less warns on the first failure.
                    if (_failures >= MaxFailures && !_warned)
                    {
                        _warned = true;
                        message = "Payment terminal not responding (" + _failures + " failed pings). " + r.ErrorMessage;
                    }
                }
                // The callback runs after the lock is released, so a slow handler doesn't hold
                // _sync against Start, Stop or ResetFailures on other threads.
                if (message != null) _warn(message);
            }
            catch (Exception ex) { PluginLogger.Error("Terminal monitor failed.", ex); }
            finally { Interlocked.Exchange(ref _pinging, 0); }
        }
    }
}
