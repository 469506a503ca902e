using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace AutomationProject
{
    /// <summary>
    /// Main window: lists a monitor per Copilot chat window, the Acceptance History and the debug
    /// log, and runs the extension's pipe server while it is open.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>One monitor per Copilot chat window; ExtensionBridge routes messages to them.</summary>
        internal readonly ObservableCollection<CopilotMonitor> _monitors = new();
        private readonly ObservableCollection<AcceptanceHistory> _acceptanceHistory = new();
        private readonly ExtensionBridge _extensionBridge;

        public MainWindow()
        {
            InitializeComponent();
            if (App.SandboxMode)
                Title += " (sandbox)";
            MonitorList.ItemsSource = _monitors;
            AcceptanceHistoryGrid.ItemsSource = _acceptanceHistory;
            _extensionBridge = new ExtensionBridge(this);
            Loaded += (_, _) => _extensionBridge.Start();
            Closed += (_, _) => _extensionBridge.Stop();
        }

        /// <summary>Appends a timestamped line to the debug log; safe to call from any thread.</summary>
        public void WriteToDebugLog(string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}";
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DebugLog.AppendText(line);
                DebugLog.ScrollToEnd();
            }));
        }

        /// <summary>Adds or updates the monitor of a Copilot chat window reported by the extension.</summary>
        public void RegisterWorkspace(string path, int pid, string? windowId, string? workspaceName, int ppid, bool autoStartMonitoring, bool hasExecutablePath)
        {
            var existing = _monitors.FirstOrDefault(m => m.SessionId == windowId);
            var monitor = existing ?? new CopilotMonitor(_extensionBridge, windowId);
            monitor.FolderPath = path;
            monitor.ProcessId = pid;
            monitor.WorkspaceName = string.IsNullOrEmpty(workspaceName) ? Path.GetFileName(path) : workspaceName;
            if (existing == null)
                _monitors.Add(monitor);
            if (autoStartMonitoring && !monitor.IsMonitoring)
                monitor.StartMonitoring();
        }

        /// <summary>Stops and removes the monitor of a window the extension reported as gone.</summary>
        public void HandleWorkspaceDisconnect(string? windowId, string path)
        {
            var monitor = _monitors.FirstOrDefault(m => m.SessionId == windowId)
                          ?? _monitors.FirstOrDefault(m => m.FolderPath == path);
            if (monitor == null)
                return;
            monitor.StopMonitoring();
            _monitors.Remove(monitor);
        }

        /// <summary>Puts an accepted confirmation at the top of the Acceptance History panel.</summary>
        public void AddAcceptanceHistory(string chatText, string folderPath)
        {
            _acceptanceHistory.Insert(0, new AcceptanceHistory { Timestamp = DateTime.Now, FullPrompt = chatText, FolderPath = folderPath });
        }
    }
}
