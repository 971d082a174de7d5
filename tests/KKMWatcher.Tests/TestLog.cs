using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

// The tests share NLog's configuration, the environment and the suite processes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KKMWatcher.Tests
{
    /// <summary>
    /// Catches the messages that the project logs through Log.Debug.
    /// </summary>
    internal class TestLog
    {
        private readonly MemoryTarget _target = new MemoryTarget { Layout = "${message}" };

        public TestLog()
        {
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(_target);
            LogManager.Configuration = config;
        }

        public string[] Messages
        {
            get
            {
                lock (_target.Logs)
                {
                    return _target.Logs.ToArray();
                }
            }
        }

        public void WaitFor(string message, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!Messages.Contains(message))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "Not logged in time: " + message);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The messages were logged in this order, maybe with others between them.
        /// </summary>
        public void AssertInOrder(params string[] expected)
        {
            IEnumerable<string> rest = Messages;
            foreach (var message in expected)
            {
                Assert.Contains(message, rest);
                rest = rest.SkipWhile(m => m != message).Skip(1).ToArray();
            }
        }
    }
}
