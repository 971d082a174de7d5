/*
 * Sends unhandled exceptions from three sources to a fatal log entry and then exits the process
 * with code 0. The sources are any thread, the Windows Forms UI thread, and faulted tasks whose
 * exception was never observed. It also starts a thread that logs a heartbeat.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace KKMWatcher
{

    class ErrorHandler
    {
        public static void Init() {            
            AppDomain.CurrentDomain.UnhandledException += UnhandledException;
            Application.ThreadException += ApplicationOnThreadException;
            TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;

            // The heartbeat logs every 1000*60*3 = 180000 ms, that is every three minutes, for as
            // long as the process runs.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000 * 60 * 3);
                    Log.Debug("TickThread", "I'm alive");
                }                
            }).Start();
        }

        private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {            
            var ex = (Exception) e.ExceptionObject;            
            Log.UnhandledException("ErrorReporter", "UnhandledException", ex);
            // Ends the process with code 0 once the exception is logged, as the other two handlers
            // do.
            Environment.Exit(0);
        }

        private static void TaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {                        
            Log.UnhandledException("ErrorReporter", "TaskSchedulerUnobservedTaskException", e.Exception);
            Environment.Exit(0);
        }

        private static void ApplicationOnThreadException(object sender, ThreadExceptionEventArgs e) {            
            Log.UnhandledException("ErrorReporter", "ApplicationOnThreadException", e.Exception);
            Environment.Exit(0);
        }
    }
}
