/*
 * Entry point of the watcher. It sets up logging, reads config_service.ini, keeps one instance per
 * user, and checks the terminal type and scheduler tasks. It then launches the suite executable
 * and polls for updates every 15 minutes while a hidden form runs the message loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using KKMWatcher.IXVATOUpdater;

namespace KKMWatcher
{
    static class Program
    {
        private const int MaxRestart = 3;
        private const int MaxRestartInterval = 60;
        private const int SlowLaunchInterval = 60 * 3;
        private const int RestartTaskInterval = 2;
        private const int UpdateTaskInterval = 30;
        private const string SuiteFileName = "KKMGMSuite.exe";
                
        private static SuiteLauncher _launcher;
        private static Poller _updatePoller;
        
        private const string TAG = "Watcher";
        private static readonly string ConfigFile = Path.Combine(AppPaths.DataDirectory, "config_service.ini");
        private static readonly string DetachFile = Path.Combine(AppPaths.DataDirectory, "app.detach");

        /// <summary>
        /// EmptyWorkingSet from psapi trims as many pages as it can from the given process's
        /// working set.
        /// </summary>
        [DllImport("psapi.dll")]
        static extern int EmptyWorkingSet(IntPtr hwProc);

        [STAThread]
        static void Main()
        {            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // Logging comes first because the later steps, including a failed config read, report
            // only through the log.
            Log.Init();
            
            Log.Debug(TAG, "Whatcher started");

            Config config = null;
            try {
                config = new Config(IniFile.FromFile(ConfigFile));
            }
            catch (Exception ex) {
                Log.Debug(TAG, "Exception on config reading: " + ex.Message);                
                // Without a readable config the watcher returns before any other step, so no suite
                // is launched.
                return;
            }
            
            SelfInstanceController controller = new SelfInstanceController();
            // A second instance for the same user exits here with code 0.
            if (!controller.AllowRun()) Environment.Exit(0);
                        
            if (!new TerminalTypeController(config.TerminalType).AllowRun()) Environment.Exit(SuiteLauncher.ExitCodeNoRestart);
            
            // The handlers are installed only here, so exceptions thrown in the steps above are
            // not routed to them.
            ErrorHandler.Init();            

            TaskChecker task = new TaskChecker(DetachFile, config.AutoScheduler, RestartTaskInterval);
            
            // Under the LocalSystem account the watcher only detaches the restart task and exits
            // without launching anything.
            if (controller.IsSystem())
            {
                Log.Debug(TAG, "Stated from system user! Cleanup and exit!");
                task.DetachRestartTask().Dispose();
                Environment.Exit(0);
            }

            task.CheckRestartTask().DetachUpdateTask().Dispose();

            Log.Debug(TAG, "Application path: " + AppPaths.AppDirectory);
            Log.Debug(TAG, "Logs path: " + AppPaths.LogDirectory);
            Log.Debug(TAG, "Config path: " + ConfigFile);                        
            
            _launcher = new SuiteLauncher(SuiteFileName, MaxRestart, MaxRestartInterval, SlowLaunchInterval, controller);            
            _launcher.Launch();
            
            if (config.PosId == 0) {
                Log.Debug(TAG, "PosId is not readed, try again...");
                Thread.Sleep(1000);
                // This second read is outside the try, so a failure here reaches the
                // unhandled-exception handler, which logs it and exits.
                config = new Config(IniFile.FromFile(ConfigFile));                    
                if (config.PosId == 0) Log.Debug(TAG, "PosId is still not readed, use 0");                    
             }
             
            Log.Debug(TAG, "PosId is " + config.PosId);

            new WebClientSetuper(config).Setup();
            
            UrlBuilder urlBuilder = new UrlBuilder(config.PosId, true, config.ProxyUseHttp);                
            IXVATOUpdater.IXVATOUpdater updater = new IXVATOUpdater.IXVATOUpdater(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), urlBuilder,
                () => _launcher.KillAndSelfRestart());
            UpdateChecker checker = new UpdateChecker(updater);
            // 1000 * 60 * 15 = 900000 ms, so there is one check every 15 minutes, and the first
            // one comes 15 minutes after start.
            _updatePoller = new Poller(1000 * 60 * 15, checker.Check);
            _updatePoller.Start();                                            
                        
            // Blocks on the message loop of the hidden form, which keeps Main and the process
            // running.
            Application.Run(new Form1());
        }

        public static void MinimizeFootprint() {            
            // Called from the form's constructor to shrink memory use once the window exists.
            EmptyWorkingSet(Process.GetCurrentProcess().Handle);
        }
    }
}
