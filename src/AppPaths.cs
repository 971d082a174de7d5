/*
 * Resolves once, at type initialization, where data and logs live. A "data" folder beside the
 * executable is used when it exists; otherwise it is "KKMSuite" under roaming application data.
 */
using System;
using System.IO;

namespace KKMWatcher
{
    internal static class AppPaths
    {
        /// <summary>
        /// Static initializers run in textual order, so these two names must stay above the fields
        /// that call CalcDataDir.
        /// </summary>
        private static string DataFolderName        = "data";
        private static string SuiteDirName          = "KKMSuite";        

        private static string CalcDataDir() {
            string appdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SuiteDirName);
            string portable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DataFolderName);
            if (Directory.Exists(portable)) return portable;
            return appdata;
        }

        private static string CalcAppDir() { 
            // BaseDirectory normally ends with a separator, so "C:\app\" becomes "C:\app".
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd( Path.DirectorySeparatorChar );        
        }

        public static readonly string DataDirectory = CalcDataDir();
        public static readonly string AppDirectory  = CalcAppDir();
        public static readonly string LogDirectory  = Path.Combine(DataDirectory, "logs");        
    }

}
