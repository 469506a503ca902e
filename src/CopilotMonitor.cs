using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AutomationProject
{
    /// <summary>
    /// Monitors one Copilot chat window reported by the extension. While monitoring is on, an
    /// idle agent waiting at a confirmation is answered by asking the extension to accept it.
    /// </summary>
    public class CopilotMonitor : INotifyPropertyChanged
    {
        private readonly ExtensionBridge _bridge;
        private bool _isMonitoring;

        public CopilotMonitor(ExtensionBridge bridge, string? sessionId)
        {
            _bridge = bridge;
            SessionId = sessionId;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>The extension's windowId of this chat window.</summary>
        public string? SessionId { get; }

        /// <summary>Path to the agent workspace folder.</summary>
        public string? FolderPath { get; set; }

        public int ProcessId { get; set; }

        /// <summary>Name shown in the Monitors list.</summary>
        public string WorkspaceName { get; set; } = "";

        /// <summary>This monitor's own log, oldest line first.</summary>
        public ObservableCollection<string> Log { get; } = new();

        public bool IsMonitoring
        {
            get => _isMonitoring;
            private set { _isMonitoring = value; OnPropertyChanged(nameof(IsMonitoring)); }
        }

        /// <summary>Colour of the extension's button for this window, as a hex string.</summary>
        public string ButtonColor { get; private set; } = "#337ACC";

        public void StartMonitoring()
        {
            IsMonitoring = true;
            AddLog("Monitoring started");
        }

        public void StopMonitoring()
        {
            IsMonitoring = false;
            AddLog("Monitoring stopped");
        }

        public void AddLog(string message)
        {
            Log.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        /// <summary>
        /// "stop": the agent is working (its Stop button shows); "send": it finished its turn.
        /// </summary>
        public Task OnButtonStateChanged(string state)
        {
            AddLog(state == "stop" ? "Agent is working" : "Agent finished its turn");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The agent went idle at a confirmation: ask the extension to accept it. The extension
        /// answers with an acceptConfirmed message.
        /// </summary>
        public Task OnCopilotIdle()
        {
            AddLog("Agent is waiting at a confirmation: asking the extension to accept");
            if (SessionId != null)
                _bridge.SendToExtension(SessionId, "accept");
            return Task.CompletedTask;
        }

        public void SetButtonColor(string color)
        {
            ButtonColor = color;
            OnPropertyChanged(nameof(ButtonColor));
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
