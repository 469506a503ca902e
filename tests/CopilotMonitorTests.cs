/*
 * Exercises CopilotMonitor alone: Start and Stop must flip IsMonitoring, notify and log, and each
 * button state must log whether the agent works or finished.
 */
using Xunit;

namespace AutomationProject.Tests
{
    // The bridge is never reached on these paths; a real one needs the WPF main window.
    public class CopilotMonitorTests
    {
        [Fact]
        public void StartAndStopSwitchMonitoringAndTellTheList()
        {
            var monitor = new CopilotMonitor(null!, "window-1");
            var changed = new List<string?>();
            monitor.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            monitor.StartMonitoring();
            Assert.True(monitor.IsMonitoring);
            monitor.StopMonitoring();

            Assert.False(monitor.IsMonitoring);
            // Exactly two notifications, both for IsMonitoring, since Start and Stop each set it
            // once.
            Assert.Equal(new[] { "IsMonitoring", "IsMonitoring" }, changed);
            Assert.Equal(2, monitor.Log.Count);
        }

        [Fact]
        public async Task ButtonStateLogsWhetherTheAgentWorksOrFinished()
        {
            var monitor = new CopilotMonitor(null!, "window-1");

            await monitor.OnButtonStateChanged("stop");
            await monitor.OnButtonStateChanged("send");

            // EndsWith skips the [HH:mm:ss] stamp AddLog puts first; any state but "stop" logs as
            // finished.
            Assert.EndsWith("Agent is working", monitor.Log[0]);
            Assert.EndsWith("Agent finished its turn", monitor.Log[1]);
        }
    }
}
