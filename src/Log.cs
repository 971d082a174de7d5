/*
 * Configures NLog for the whole process and offers static helpers that log under a logger named by
 * a string or by the caller's type. Init must run before logging to get the console target and the
 * daily-rolled file target. InitDebug instead sends everything to an attached debugger.
 */
using System;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace KKMWatcher
{
    public static class Log
    {
        public static void InitDebug() {
            var config = new LoggingConfiguration();
            var debugTarget = new DebuggerTarget();            
            config.AddTarget("debug", debugTarget);            
            var debugRule = new LoggingRule("*", LogLevel.Debug, debugTarget);

            config.LoggingRules.Add(debugRule);
                        
            LogManager.Configuration = config;  
        }
        
        public static void Init()
        {
            var config = new LoggingConfiguration();
            var consoleTarget = new ConsoleTarget();
            config.AddTarget("debug", consoleTarget);
            
            var fileTarget = new FileTarget();
            config.AddTarget("file", fileTarget);

            // Set target properties 
            consoleTarget.Layout = "${longdate} [${logger}] ${level} - ${message}";
            
            // The file sits in the logs folder under AppPaths.DataDirectory, and its layout leaves
            // out the level that the console layout shows.
            fileTarget.FileName = Path.Combine(AppPaths.LogDirectory, "kkmgmwatcher.log");
            fileTarget.Layout = "${longdate} [${logger}] ${message}";
            fileTarget.ArchiveFileName = Path.Combine(AppPaths.LogDirectory, "archive", "kkmgmwatcher.${date:format=yyyy-MM-dd}.log");
            // The log is archived daily into "archive" with the date in the file name, and at most
            // seven old files are kept.
            fileTarget.ArchiveEvery = FileArchivePeriod.Day;            
            fileTarget.ArchiveNumbering = ArchiveNumberingMode.Rolling;
            fileTarget.MaxArchiveFiles = 7;            
                        
            // Define rules
            var consoleRule = new LoggingRule("*", LogLevel.Debug, consoleTarget);
            config.LoggingRules.Add(consoleRule);

            var fileRule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            config.LoggingRules.Add(fileRule);

            LogManager.Configuration = config;            
        }
        public static void Debug(Object clazz, string message) {
            // A string argument is used as the logger name itself. Any other object gives its
            // runtime type name, and null throws NullReferenceException.
            string claz = (clazz as string) ?? clazz.GetType().Name;
            LogManager.GetLogger(claz).Debug(message);            
        }

        
        public static void Exception(Object clazz, string message, Exception ex)
        {
            string claz = (clazz as string) ?? clazz.GetType().Name;
            // The exception is attached and logged at Debug level, not Error.
            LogManager.GetLogger(claz).Debug(ex, message);
        }

        public static void UnhandledException(string name, string message, Exception ex) {
            // Writes two Fatal entries, and the second one carries the stack trace as its message.
            LogManager.GetLogger(name).Fatal(ex, message + ": " + ex.Message);
            LogManager.GetLogger(name).Fatal(ex, ex.StackTrace);
        }
    }
}
