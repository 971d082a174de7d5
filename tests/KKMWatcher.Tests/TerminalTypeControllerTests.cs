/*
 * Checks TerminalTypeController's decision against the SESSIONNAME environment variable, which
 * tells a remote session from the console. Dispose clears the variable so that later tests see
 * none.
 */
using System;
using Xunit;

namespace KKMWatcher.Tests
{
    public class TerminalTypeControllerTests : IDisposable
    {
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SESSIONNAME", null);
        }

        [Fact]
        public void EmptyOrUnknownSettingAllowsBothKinds()
        {
            Environment.SetEnvironmentVariable("SESSIONNAME", "RDP-Tcp#1");
            // An empty setting and one that names neither kind both let a remote session run.
            Assert.True(new TerminalTypeController("").AllowRun());
            Assert.True(new TerminalTypeController("Kiosk").AllowRun());
        }

        [Fact]
        public void SettingRefusesTheOtherKindOfSession()
        {
            Environment.SetEnvironmentVariable("SESSIONNAME", "Console");
            Assert.False(new TerminalTypeController("RDP").AllowRun());

            Environment.SetEnvironmentVariable("SESSIONNAME", "RDP-Tcp#1");
            // The setting is matched regardless of case, so "console" refuses an RDP session.
            Assert.False(new TerminalTypeController("console").AllowRun());

            // No SESSIONNAME: GetSystemMetrics tells that this is no remote session.
            Environment.SetEnvironmentVariable("SESSIONNAME", null);
            Assert.True(new TerminalTypeController("Console").AllowRun());
        }
    }
}
