/*
 * Keeps this program's scheduled tasks in the Windows Task Scheduler through a TaskService held
 * for the object's lifetime. When the detach file is absent and automatic scheduling is on, it
 * deletes the task under the old name and registers a task under the new name that runs this
 * executable every few minutes, unless that task already exists. When the detach file is present,
 * both restart tasks are deleted instead. The public methods return the instance so calls can be
 * chained, and Dispose releases the TaskService.
 */
using System;
using System.IO;
using System.Reflection;

using Microsoft.Win32.TaskScheduler;

namespace KKMWatcher
{
    class TaskChecker : IDisposable
    {
        static string TAG = "TaskChecker";
        
        private readonly string _detachFile;
        private readonly bool _autoscheduler;
        private readonly int _restartTaskInterval;
        private readonly TaskService _ts;
        /// <summary>
        /// Only the second name is ever registered; the first is deleted whenever it is found.
        /// </summary>
        private readonly string _restartOldTaskName = "BelrovelTask";
        private readonly string _restartNewTaskName = "MirilorTask";
        private readonly string _updateTaskName = "MirilorUpdateTask";

        public TaskChecker(string detachFile, bool autoscheduler, int restartTaskInterval)
        {
            _detachFile = detachFile;
            _autoscheduler = autoscheduler;
            _restartTaskInterval = restartTaskInterval;
            _ts = new TaskService();
        }

        public TaskChecker CheckRestartTask()
        {
            // The mere presence of the detach file switches this method from registering tasks to
            // removing them.
            if (!File.Exists(_detachFile))
                try
                {
                    if (_autoscheduler)
                    {
                        // If we found old sheduled task - we need to remove it
                        var oldTask = _ts.FindTask(_restartOldTaskName, true);
                        if (oldTask != null)
                        {
                            _ts.RootFolder.DeleteTask(_restartOldTaskName, false);
                        }
                        
                        // The second argument controls whether subfolders are searched; here only
                        // the root folder is checked, which is where the task is registered.
                        var existTask = _ts.FindTask(_restartNewTaskName, false);
                        if (existTask != null)
                        {
                            Log.Debug(this, "Restart Task exists, skip create");
                            return this;
                        }

                        var td = _ts.NewTask();
                        var multipleInstancesSupported = false;
                        // Task Scheduler 1.0 rejects this setting with NotV1SupportedException;
                        // the flag records the outcome only for the log line.
                        try
                        {
                            td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                            multipleInstancesSupported = true;
                        }
                        catch (NotV1SupportedException) { }
                        
                        td.RegistrationInfo.Description = "Start Mirilor if needed";
                        // The task repeats every _restartTaskInterval minutes, and
                        // StopAtDurationEnd false keeps that repetition from being cut off.
                        var trigger = new TimeTrigger
                        {
                            Repetition =
                            {
                                StopAtDurationEnd = false,
                                Interval = TimeSpan.FromMinutes(_restartTaskInterval)
                            }
                        };
                        try
                        {
                            // If the first add fails, it is retried with an unlimited repetition
                            // duration; a second failure goes to the outer catch.
                            td.Triggers.Add(trigger);
                        } catch (Exception)
                        {
                            trigger.Repetition.Duration = TimeSpan.MaxValue;
                            td.Triggers.Add(trigger);
                        }

                        var exePath = Assembly.GetExecutingAssembly().Location;
                        
                        // The task runs this same executable with no arguments and uses the
                        // executable's directory as the working directory.
                        td.Actions.Add(new ExecAction(exePath, null, Path.GetDirectoryName(exePath)));

                        _ts.RootFolder.RegisterTaskDefinition(_restartNewTaskName, td);
                        Log.Debug(TAG, "Restart Task registered, multiple instances: " + multipleInstancesSupported);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(TAG, "Failed to register Restart task: " + ex.Message);
                    if (ex.InnerException != null)
                        Log.Debug(TAG, "Inner exception: " + ex.InnerException.Message);
                }
            else
            {
                Log.Debug(this, _detachFile + " found, detach restart task");
                DetachRestartTask();
            }

            return this;
        }

        public TaskChecker DetachRestartTask()
        {
            DetachTask(_restartOldTaskName);
            DetachTask(_restartNewTaskName);
            return this;
        }

        public TaskChecker DetachUpdateTask()
        {
            DetachTask(_updateTaskName);
            return this;
        }

        /// <summary>
        /// Searches every folder for the task but deletes from the root folder only; all errors are
        /// logged and never rethrown.
        /// </summary>
        private void DetachTask(string taskName)
        {
            try
            {
                var referencedTask = _ts.FindTask(taskName, true);
                if (referencedTask != null)
                {
                    _ts.RootFolder.DeleteTask(taskName, false);
                    Log.Debug(TAG, taskName + " task detached");
                }
                else
                {
                    Log.Debug(TAG, taskName + " not found, skip task detach");
                }
            }
            catch (Exception ex)
            {
                Log.Debug(TAG, "Failed to delete task " + taskName + " exception is: " + ex.Message);
            }
        }

        public void Dispose()
        {
            _ts.Dispose();
        }
    }
}
