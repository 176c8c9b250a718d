/*
 * Runs a SimEngine and a PlcRuntime from one background thread. SetEngineEnabled and
 * SetLogicEnabled flip their flag, start or stop the component, and then call SyncThread.
 * SyncThread starts the loop when either flag is on and clears _running when both are off, so the
 * loop ends after its current pass. Each pass ticks the engine, scans the logic, records the error
 * text, duration and count under _sync, then waits IntervalMs. GetStatus reads those values under
 * the same lock, and Stop or Dispose clear all flags and wait briefly for the thread.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace zenrelin.ModbusSimulator
{
    internal sealed class ScanScheduler : System.IDisposable
    {
        private readonly SimEngine _engine;

        private readonly PlcRuntime _logic;

        /// <summary>
        /// Guards _scanCount, _lastScanMs, _lastError and the start/stop decision in SyncThread.
        /// </summary>
        private readonly object _sync;

        private System.Threading.Thread _thread;

        /// <summary>
        /// The volatile flags and interval are read by the loop thread on each pass without taking
        /// the lock.
        /// </summary>
        private volatile bool _running;

        private volatile bool _engineEnabled;

        private volatile bool _logicEnabled;

        private volatile int _intervalMs;

        private long _scanCount;

        private double _lastScanMs;

        private string _lastError;

        private bool _disposed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScanScheduler(SimEngine engine, PlcRuntime logic)
        {
            cH8IXcwQY4Peh2qpAn.xrUtBVoaXtCT6B0w6a.qfnNSuJzHaWwt();
            _sync = new object();
            // Default pause between passes is 10 ms.
            _intervalMs = 10;
            _lastError = "";
            _engine = engine;
            _logic = logic;
        }

        public bool IsRunning
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _running;
            }
        }

        public bool EngineEnabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _engineEnabled;
            }
        }

        public bool LogicEnabled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _logicEnabled;
            }
        }

        public int IntervalMs
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _intervalMs;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetInterval(int ms)
        {
            // Clamps the value to 0..1000. For example, -5 becomes 0 and 2500 becomes 1000. A
            // value of 0 makes the loop yield instead of sleep.
            _intervalMs = (ms < 0) ? 0 : ((ms <= 1000) ? ms : 1000);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEngineEnabled(bool on)
        {
            // The flag is set before Start or Stop and before SyncThread, so SyncThread decides
            // using the new value.
            _engineEnabled = on;
            if (_engine != null)
            {
                if (on)
                {
                    _engine.Start();
                }
                else
                {
                    _engine.Stop();
                }
            }
            SyncThread();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLogicEnabled(bool on)
        {
            _logicEnabled = on;
            if (_logic != null)
            {
                if (on)
                {
                    _logic.Start();
                }
                else
                {
                    _logic.Stop();
                }
            }
            SyncThread();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetStatus(out bool running, out long scans, out double lastMs, out string error)
        {
            lock (_sync)
            {
                running = _running;
                scans = _scanCount;
                lastMs = _lastScanMs;
                error = _lastError;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SyncThread()
        {
            // Deciding under the lock stops two concurrent enable calls from both seeing _running
            // false and starting two threads. Turning both flags off only clears _running and does
            // not join the thread.
            lock (_sync)
            {
                bool anyEnabled = _engineEnabled || _logicEnabled;
                if (anyEnabled && !_running)
                {
                    _running = true;
                    _thread = new System.Threading.Thread(Loop);
                    _thread.IsBackground = true;
                    _thread.Name = vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb(10558);
                    // The thread is a background thread, so it doesn't keep the process alive. It
                    // runs above normal priority to reduce scan jitter.
                    _thread.Priority = System.Threading.ThreadPriority.AboveNormal;
                    _thread.Start();
                }
                else if (!anyEnabled && _running)
                {
                    _running = false;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Loop()
        {
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            // _running is checked once per pass, so a pass that has already started always
            // completes.
            while (_running && _thread == System.Threading.Thread.CurrentThread)
            {
                stopwatch.Restart();
                try
                {
                    if (_engineEnabled && _engine != null)
                    {
                        // Each pass runs the engine tick before the logic scan. If the tick
                        // throws, that pass's scan is skipped.
                        _engine.Tick();
                    }
                    if (_logicEnabled && _logic != null)
                    {
                        _logic.ScanOnce();
                    }
                    object sync = _sync;
                    bool lockTaken = false;
                    try
                    {
                        System.Threading.Monitor.Enter(sync, ref lockTaken);
                        // A successful pass clears the error, so GetStatus reports only the latest
                        // pass's failure.
                        _lastError = "";
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            System.Threading.Monitor.Exit(sync);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    object sync = _sync;
                    bool lockTaken = false;
                    try
                    {
                        System.Threading.Monitor.Enter(sync, ref lockTaken);
                        // The exception message is kept and the loop continues with the next pass.
                        _lastError = ex.Message;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            System.Threading.Monitor.Exit(sync);
                        }
                    }
                }
                // The duration covers both steps and the lock work but not the wait. The count
                // also rises on failed passes.
                stopwatch.Stop();
                object sync2 = _sync;
                bool lockTaken2 = false;
                try
                {
                    System.Threading.Monitor.Enter(sync2, ref lockTaken2);
                    _lastScanMs = stopwatch.Elapsed.TotalMilliseconds;
                    _scanCount++;
                }
                finally
                {
                    if (lockTaken2)
                    {
                        System.Threading.Monitor.Exit(sync2);
                    }
                }
                // The period is roughly the scan time plus the interval. For example, a 3 ms scan
                // with a 10 ms interval gives about 13 ms per pass.
                int intervalMs = _intervalMs;
                if (intervalMs <= 0)
                {
                    System.Threading.Thread.Yield();
                }
                else
                {
                    System.Threading.Thread.Sleep(intervalMs);
                }
            }
        }

        /// <summary>
        /// Runs on the caller's thread and ignores the enable flags. It does not update the count,
        /// duration or error, and lets exceptions reach the caller. A count of zero or less does
        /// nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunCycles(int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (_engine != null)
                {
                    _engine.Tick();
                }
                if (_logic != null)
                {
                    _logic.ScanOnce();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            _engineEnabled = false;
            _logicEnabled = false;
            if (_engine != null)
            {
                _engine.Stop();
            }
            if (_logic != null)
            {
                _logic.Stop();
            }
            lock (_sync)
            {
                _running = false;
            }
            System.Threading.Thread thread = _thread;
            if (thread != null && thread.IsAlive)
            {
                thread.Join(200);
            }
            _thread = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Guards against a repeated Dispose calling Stop again.
            if (!_disposed)
            {
                _disposed = true;
                Stop();
            }
        }
    }
}
