/*
 * Decides whether the program may run in the current session type. A configured value of "RDP"
 * (any case) needs a remote session and "Console" needs a local one. A null, empty or other value
 * always allows running. Remote detection tries three checks in turn and stops at the first one
 * that reports a remote session.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace KKMWatcher
{
    class TerminalTypeController
    {
        static string TAG = "TerminalTypeController";
        private readonly string _allowedTerminalType;
        

        public TerminalTypeController(string allowedTerminalType)
        {
            _allowedTerminalType = allowedTerminalType;
        }

        /// <summary>
        /// Example: with the type set to "console" and a detected RDP session, this returns false;
        /// with the type set to "kiosk" it returns true.
        /// </summary>
        public bool AllowRun()
        {
            if (!String.IsNullOrEmpty(_allowedTerminalType))
            {
                var isItRdp = CheckIsRdp();

                if ("RDP".Equals(_allowedTerminalType, StringComparison.OrdinalIgnoreCase))
                {
                    if (!isItRdp)
                    {
                        Log.Debug("KKMServiceApp", "Service configured for RDP, but running under Console");
                        return false;
                    }
                }
                else if ("Console".Equals(_allowedTerminalType, StringComparison.OrdinalIgnoreCase))
                {
                    if (isItRdp)
                    {
                        Log.Debug("KKMServiceApp", "Service configured for Console, but running under RDP");
                        return false;
                    }
                }
            }
            return true;
        }

        private bool CheckIsRdp()
        {
            var detectedByTerminalServerSession = SystemInformation.TerminalServerSession;
            Log.Debug(TAG, "Detect by TerminalServerSesssion: " + detectedByTerminalServerSession);

            if (!detectedByTerminalServerSession)
            {
                // Names starting with "RDP-" count as remote; a missing variable leaves the result
                // false.
                var sessionname = Environment.GetEnvironmentVariable("SESSIONNAME");
                if (sessionname != null)
                    detectedByTerminalServerSession = sessionname.StartsWith("RDP-");
                Log.Debug(TAG, "Detect by environment variable " + sessionname + ": " + detectedByTerminalServerSession);
            }

            if (!detectedByTerminalServerSession)
            {
                // The last fallback asks Windows directly; any nonzero result means a remote
                // session.
                detectedByTerminalServerSession = GetSystemMetrics(SystemMetric.SmRemotesession) != 0;
                Log.Debug(TAG, "Detect by SystemMetrics: " + detectedByTerminalServerSession);
            }
            return detectedByTerminalServerSession;
        }

        [DllImport("user32.dll")]
        public static extern int GetSystemMetrics(SystemMetric smIndex);
    }
}
