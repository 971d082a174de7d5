/*
 * Starts the suite executable from the application directory, or attaches to a copy already
 * running in the same session, and watches it. When the suite exits, its exit code decides what
 * happens: one code restarts this watcher, another shuts it down, and any other code relaunches
 * the suite. Quick relaunches are counted against a limit, and once the limit is reached a
 * repeating timer takes over and relaunches at a slower pace. The shared state is the current
 * process, the time of the last exit, the restart counter and that timer. The timer's Enabled flag
 * also marks whether slow mode is active.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows.Forms;


namespace KKMWatcher
{
    class SuiteLauncher
    {
        /// <summary>
        /// Exit code the suite returns to ask for a watcher restart; the other constant asks the
        /// watcher to stop without relaunching.
        /// </summary>
        const int ExitCodeWatcherRestart = 708;
        internal const int ExitCodeNoRestart = 709;

        static string TAG = "SuiteLauncher";

        private readonly string _suiteFileName;
        private readonly int _maxRestart;
        private readonly int _maxRestartInterval;

        readonly SelfInstanceController _instanceController;

        private Process _suiteProcess;
        private long _lastRestartTimestamp;
        private int _currentRestarts;


        public SuiteLauncher(string suiteFileName, int maxRestart, int maxRestartInterval, int slowRestartInterval, SelfInstanceController instanceController)
        {
            _suiteFileName = suiteFileName;
            _maxRestart = maxRestart;
            _maxRestartInterval = maxRestartInterval;
            _instanceController = instanceController;

            // Sets the baseline, so the first exit is timed from construction.
            _lastRestartTimestamp = GetUnixTime();

            _timer.AutoReset = true;
            // Converts seconds to the milliseconds the timer expects.
            _timer.Interval = slowRestartInterval*1000;
            _timer.Elapsed += SlowLaunch;
        }
        /// <summary>
        /// Stays enabled only while slow launch mode is active; LaunchAgain and SlowLaunch both
        /// read or change that state.
        /// </summary>
        private readonly System.Timers.Timer _timer = new System.Timers.Timer();

        public void Launch()
        {
            var p = FindSuiteProcess();

            if (p == null)
            {
                Log.Debug(TAG, "Suite process not found, creating new one...");
                // EnableRaisingEvents is required, otherwise the Exited handler below never fires.
                _suiteProcess = new Process { StartInfo = { FileName = Path.Combine(AppPaths.AppDirectory, _suiteFileName) }, EnableRaisingEvents = true };
                _suiteProcess.Start();

            }
            else
            {
                Log.Debug(TAG, "Suite process found, attach to it.");
                _suiteProcess = p;
                // An attached process also needs EnableRaisingEvents before it will raise Exited.
                _suiteProcess.EnableRaisingEvents = true;
            }
                    
            _suiteProcess.Exited += LaunchAgain;
            Program.MinimizeFootprint();
            
        }

        

        private void LaunchAgain(object o, EventArgs e)
        {
            Log.Debug(TAG, "Process died; launching again");
            // While the slow timer runs, it alone relaunches the suite, so exits in that mode are
            // ignored here.
            if (!_timer.Enabled)
            {
                // ExitCode is read only after HasExited is true, because reading it earlier
                // throws.
                if (_suiteProcess != null && _suiteProcess.HasExited)
                {
                    if (_suiteProcess.ExitCode == ExitCodeWatcherRestart)
                    {
                        Log.Debug(TAG, "Got restart code from suite, restart");
                        _instanceController.ReleaseMutex();
                        // Application.Restart starts a new instance and Environment.Exit then ends
                        // this one.
                        Application.Restart();
                        Environment.Exit(0);
                    }
                    else if (_suiteProcess.ExitCode == ExitCodeNoRestart)
                    {
                        Log.Debug(TAG, "Got exit code from suite, exit");
                        Environment.Exit(0);
                    }
                }
                
                // A false result means slow mode has just started, and the timer will relaunch
                // later.
                if (CheckThreshold())
                    Launch();
            } else
            {
                Log.Debug(TAG, "In slow launch mode, skip restart");
            }
        }

        private void SlowLaunch(object o, EventArgs e)
        {
            // Once the suite is alive on a tick, the timer stops and ordinary relaunching on exit
            // resumes; until then every tick tries Launch again.
            if (_suiteProcess != null && !_suiteProcess.HasExited)
            {
                _timer.Stop();
                Log.Debug(TAG, "Slow launch timer stoped");
            }
            else
            {
                Log.Debug(TAG, "Slow launch is on the way, try start...");                
                Launch();
            }
        }

        private Process FindSuiteProcess()
        {
            var allProcesses = Process.GetProcesses();
            var currentSessionId = Process.GetCurrentProcess().SessionId;
            var sameSessionProcesses = allProcesses.Where(c => c.SessionId == currentSessionId).ToArray();
            foreach (var process in sameSessionProcesses)
            {
                try
                {
                    // Reading Modules can throw for protected or exiting processes, so those
                    // processes are skipped; the match on file name is exact and case-sensitive.
                    if (Path.GetFileName(process.Modules[0].FileName).Equals(_suiteFileName))
                    {
                        return process;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        private bool CheckThreshold()
        {
            // The gap is measured from the previous call, or from construction. Example with
            // maxRestart 3 and interval 60: exits 10 s apart raise the counter to 1, 2 and 3; the
            // fourth quick exit finds 3 not below 3, starts the timer and returns false. A gap of
            // 60 s or more resets the counter.
            var sinceLastRestart = GetUnixTime() - _lastRestartTimestamp;
            _lastRestartTimestamp  = GetUnixTime();

            if (sinceLastRestart < _maxRestartInterval)
            {
                if (_currentRestarts < _maxRestart)
                {
                    _currentRestarts++;
                    Log.Debug(TAG, "Restart counter became " + _currentRestarts);
                }
                else
                {
                    Log.Debug(TAG, "Restart threshold reached, start slow launch");
                    _timer.Start();
                    return false;
                }
            }
            else
            {
                Log.Debug(TAG, "Reset restart counter");
                _currentRestarts = 0;
            }
            return true;
        }

        public void KillAndSelfRestart()
        {   
            Log.Debug(this, "Kill and restart is in progress..");

            if (_suiteProcess == null)
                _suiteProcess = FindSuiteProcess();

            // Unsubscribing first keeps the kill from triggering LaunchAgain, and stopping the
            // timer keeps slow mode from relaunching the suite.
            if (_suiteProcess != null)
                _suiteProcess.Exited -= LaunchAgain;
            _timer.Stop();


            try
            {
                // Any exception here is logged, and the self-restart goes on regardless.
                _suiteProcess.Kill();
            }
            catch (Exception ex)
            {
                Log.Debug(this, "Failed to kill Suite " + ex.Message);
            }

            // Application.Restart starts a new instance; the mutex is released before it so the
            // new instance can take it.
            _instanceController.ReleaseMutex();
            Application.Restart();
            Environment.Exit(0);
        }

        static long GetUnixTime()
        {
            // Whole seconds since the Unix epoch, the same unit as the restart interval.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
