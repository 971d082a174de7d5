/*
 * Runs an action on a timer, once every given number of milliseconds, and skips a tick while an
 * earlier run is still busy. Exceptions from the action are logged rather than propagated, so the
 * timer keeps firing.
 */
using System;
using System.Threading;
using Timer = System.Timers.Timer;

namespace KKMWatcher
{
    public class Poller
    {        
        readonly Timer _pollTimer;
        /// <summary>
        /// The field is static, so the busy flag is shared by every Poller: while one runs, a tick
        /// of any other is skipped too.
        /// </summary>
        private static int _pollRunning = 0;
        private readonly Action _action;

        
        public Poller(int interval, Action action)
        {
            _pollTimer = new Timer(interval);
            _pollTimer.Elapsed += Poll;
            _pollTimer.AutoReset = true;
            _action = action;
        }

        public void Start()
        {
            // The first run comes one interval after this call, not at once.
            _pollTimer.Enabled = true;
        }

        private void Poll(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (0 == Interlocked.Exchange(ref _pollRunning, 1))
            {
                try
                {
                    _action.Invoke();
                }
                catch (Exception ex)
                {
                    Log.Debug(this, "Exception during poll:" + ex +" "+ ex.Message);
                    Log.Debug(this, ex.StackTrace);
                }
                finally
                {
                    Interlocked.Exchange(ref _pollRunning, 0);
                }
            }
            else
            {
                Log.Debug(this, "Poll called during another task is running, skip poll");
            }
        }
    }
}
