/*
 * Runs TaskChecker against a file-backed TaskService in a new folder named by TASK_SCHEDULER_DIR.
 * It checks which tasks remain by looking for their <name>.task files. The detach file sits in
 * that same folder and exists only when a test writes it.
 */
using System;
using System.IO;
using Microsoft.Win32.TaskScheduler;
using Xunit;

namespace KKMWatcher.Tests
{
    public class TaskCheckerTests : IDisposable
    {
        private readonly string _tasks = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string _detachFile;

        public TaskCheckerTests()
        {
            // Set before any TaskService is made, because its constructor reads the variable.
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_DIR", _tasks);
            _detachFile = Path.Combine(_tasks, "app.detach");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_DIR", null);
        }

        private void Register(params string[] names)
        {
            using (var ts = new TaskService())
                foreach (var name in names)
                {
                    var td = ts.NewTask();
                    // Every pre-registered task gets a 5-minute interval, so a kept task can be
                    // told apart from a rewritten one.
                    td.Triggers.Add(new TimeTrigger { Repetition = { Interval = TimeSpan.FromMinutes(5) } });
                    ts.RootFolder.RegisterTaskDefinition(name, td);
                }
        }

        private bool Exists(string name)
        {
            return File.Exists(Path.Combine(_tasks, name + ".task"));
        }

        private string Read(string name)
        {
            return File.ReadAllText(Path.Combine(_tasks, name + ".task"));
        }

        [Fact]
        public void RegistersMirilorTaskAndRemovesTheOldAndTheUpdateTask()
        {
            Register("BelrovelTask", "MirilorUpdateTask");

            // The last argument becomes the new task's interval in minutes, so 2 is written as
            // 00:02:00.
            new TaskChecker(_detachFile, true, 2).CheckRestartTask().DetachUpdateTask().Dispose();

            Assert.False(Exists("BelrovelTask"));
            Assert.False(Exists("MirilorUpdateTask"));
            var task = Read("MirilorTask");
            Assert.Contains("Interval=00:02:00", task);
            Assert.Contains("MultipleInstances=IgnoreNew", task);
            Assert.Contains("Path=" + typeof(TaskChecker).Assembly.Location, task);
        }

        [Fact]
        public void KeepsAnExistingMirilorTask()
        {
            Register("MirilorTask");

            new TaskChecker(_detachFile, true, 2).CheckRestartTask().Dispose();

            // Still five minutes, so the existing task was not rewritten.
            Assert.Contains("Interval=00:05:00", Read("MirilorTask"));
        }

        [Fact]
        public void DetachFileRemovesBothRestartTasks()
        {
            Register("BelrovelTask", "MirilorTask");
            // An empty detach file is enough to make CheckRestartTask remove both tasks.
            File.WriteAllText(_detachFile, "");

            new TaskChecker(_detachFile, true, 2).CheckRestartTask().Dispose();

            Assert.False(Exists("BelrovelTask"));
            Assert.False(Exists("MirilorTask"));
        }

        [Fact]
        public void AutoschedulerOffRegistersNothing()
        {
            // With the autoscheduler off, nothing is registered even in an empty folder.
            new TaskChecker(_detachFile, false, 2).CheckRestartTask().Dispose();

            Assert.False(Exists("MirilorTask"));
        }
    }
}
