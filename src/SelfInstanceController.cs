/*
 * Enforces one watcher per user name through a named system mutex, and reports whether the process
 * runs as LocalSystem.
 */
using System;
using System.Security.Principal;
using System.Threading;

namespace KKMWatcher
{
    public class SelfInstanceController
    {
        private const string TAG = "SelfInstanceController";
        /// <summary>
        /// Held in a static field so that the mutex stays referenced for as long as the process
        /// runs.
        /// </summary>
        private static Mutex _mMutex;

        public bool AllowRun()
        {            
            bool createdNew = false;
            try {
                // The "Global\" prefix puts the name in the namespace shared by all sessions. The
                // user name makes the limit apply per user rather than per machine.
                string name = "Global\\KKMWatcher" + Environment.UserName;
                Log.Debug(TAG, "Creating mutex with name: " + name);
                // createdNew is false when the mutex already exists. If either exception is thrown
                // it also stays false, so the run is refused.
                _mMutex = new Mutex(true, name, out createdNew);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Log.Debug(TAG, "App mutex cannot be opened, probably because a Win32 object of a different type with the same name already exists.");
            }
            catch (UnauthorizedAccessException) {
                Log.Debug(TAG, "App mutex exists, but the current process or thread token does not have permission to open the mutex");                                
            }

            if (!createdNew) Log.Debug(TAG, "Mutex already exists, shutting down");

            return createdNew;
        }

        public void ReleaseMutex()
        {
            if (_mMutex != null)
            {
                _mMutex.Dispose();
            }
        }

        public bool IsSystem()
        {
            using (WindowsIdentity identity =  WindowsIdentity.GetCurrent())
            {
                return identity.IsSystem;
            }
        }
    }

}
