/*
 * Starts the real suite executable that sits next to the tests through SuiteLauncher, then checks
 * the restart logic from the messages TestLog catches. Each suite started inherits SUITE_SECONDS,
 * which makes it exit soon after start. Dispose clears that variable, stops the launcher's timer
 * and kills its last suite, so no test leaves a suite running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace KKMWatcher.Tests
{
    public class SuiteLauncherTests : IDisposable
    {
        private static readonly string SuitePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KKMGMSuite.exe");
        private readonly TestLog _log = new TestLog();
        private SuiteLauncher _launcher;

        private SuiteLauncher NewLauncher(int maxRestart, int slowRestartInterval)
        {
            // Kept in a field so Dispose can stop this launcher.
            _launcher = new SuiteLauncher("KKMGMSuite.exe", maxRestart, 60, slowRestartInterval, new SelfInstanceController());
            return _launcher;
        }

        private static int RunningSuites()
        {
            // Counts processes whose main module is the suite file. Processes whose modules cannot
            // be read throw and count as not the suite.
            return Process.GetProcesses().Count(p =>
            {
                try
                {
                    return p.Modules[0].FileName == SuitePath;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Stops the launcher as KillAndSelfRestart does, without restarting the test host.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SUITE_SECONDS", null);
            if (_launcher == null)
                return;
            // Reaches the private _timer and _suiteProcess fields by reflection. The Exited
            // handler is removed before the kill, so killing the suite does not launch another.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            ((System.Timers.Timer) typeof(SuiteLauncher).GetField("_timer", flags).GetValue(_launcher)).Stop();
            var suite = (Process) typeof(SuiteLauncher).GetField("_suiteProcess", flags).GetValue(_launcher);
            // A delegate to the same method on the same launcher compares equal to the one
            // subscribed, so -= removes it.
            suite.Exited -= (EventHandler) Delegate.CreateDelegate(typeof(EventHandler), _launcher, "LaunchAgain");
            if (!suite.HasExited)
                suite.Kill();
        }

        [Fact]
        public void RelaunchesTheSuiteAndSwitchesToSlowModeAfterQuickExits()
        {
            // With at most 1 quick restart and a 2-second slow interval, two quick deaths of the
            // one-second suite reach the threshold.
            Environment.SetEnvironmentVariable("SUITE_SECONDS", "1");
            NewLauncher(1, 2).Launch();

            _log.WaitFor("Restart threshold reached, start slow launch", 20);
            // From now on the suite keeps running, so the slow timer ends slow mode at its next tick.
            Environment.SetEnvironmentVariable("SUITE_SECONDS", null);
            _log.WaitFor("Slow launch timer stoped", 20);

            _log.AssertInOrder(
                "Suite process not found, creating new one...",
                "Process died; launching again",
                "Restart counter became 1",
                "Suite process not found, creating new one...",
                "Process died; launching again",
                "Restart threshold reached, start slow launch",
                "Slow launch is on the way, try start...",
                "Suite process not found, creating new one...",
                "Slow launch timer stoped");
            // After slow mode ends, exactly one suite must be running.
            Assert.Equal(1, RunningSuites());
        }

        [Fact]
        public void AttachesToARunningSuite()
        {
            // Started outside the launcher, so Launch finds it and attaches instead of starting a
            // second one.
            Process.Start(SuitePath);
            // Until its exec is done the new process still shows the test host's modules.
            for (var i = 0; i < 50 && RunningSuites() == 0; i++)
                Thread.Sleep(100);

            NewLauncher(3, 180).Launch();

            Assert.Contains("Suite process found, attach to it.", _log.Messages);
            Assert.Equal(1, RunningSuites());
        }
    }
}
