using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net.Http;
using System.Text.Json;

namespace AutomationProject
{
    /// <summary>
    /// Application-level event handling class.
    /// Handles application startup and shutdown logic.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Mutex to ensure only one instance of the application runs at a time
        /// </summary>
        private static Mutex? _mutex;
        
        /// <summary>
        /// Developer owner device identifier.
        /// </summary>
        public const string DevOwnerDeviceId = "DEV-OWNER-DEVICE-ID-PLACEHOLDER";

        /// <summary>
        /// Sandbox mode flag — set when the app is started with the --sandbox argument.
        /// </summary>
        public static bool SandboxMode { get; private set; }

        /// <summary>
        /// Bring the existing instance's main window to the foreground (restore from minimized first).
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
        
        private const int SW_RESTORE = 9;
        
        /// <summary>
        /// Reads the startup arguments and enforces a single running instance.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Sandbox mode: enabled by the --sandbox startup argument.
            SandboxMode = e.Args.Length != 0 && Array.Exists(e.Args,
                a => a.Equals("--sandbox", StringComparison.OrdinalIgnoreCase));

            // Enforce single instance
            bool createdNew;
            // The name carries the "Global\\" prefix, so the mutex is shared across all sessions
            // on the machine, and a second launch from another user session also counts as a
            // duplicate. Passing true asks for ownership only when the mutex is newly created.
            _mutex = new Mutex(true, "Global\\YesVibe_SingleInstance_Mutex", out createdNew);
            
            // When createdNew is false this process never acquired ownership, so ReleaseMutex here
            // or in OnExit would throw. Nulling the field makes the null-conditional calls in
            // OnExit skip both release and dispose.
            if (!createdNew)
            {
                // This instance does not own the mutex, so it must not release it on exit
                _mutex.Dispose();
                _mutex = null;

                // App is already running — bring it to the front and exit
                BringExistingInstanceToFront();
                // Shutdown still raises OnExit, so the field must already be null by this point.
                // base.OnStartup is skipped, so no main window is shown for this instance.
                System.Windows.Application.Current.Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// Find the window belonging to the other running instance and bring it forward.
        /// Uses the existing process list to find the other instance by name.
        /// </summary>
        private static void BringExistingInstanceToFront()
        {
            // Instances are matched by process name only, so a renamed copy of the executable is
            // not found and the window is simply not raised.
            var currentProcess = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(currentProcess.ProcessName);
            
            foreach (var process in processes)
            {
                // Skip the current process
                if (process.Id == currentProcess.Id) continue;
                
                // Found the other instance — bring its main window to the front
                IntPtr handle = process.MainWindowHandle;
                // A process without a visible main window reports IntPtr.Zero. Such a process is
                // skipped and the search continues with the next same-named process.
                if (handle != IntPtr.Zero)
                {
                    // If the window is minimized, restore it first
                    if (IsIconic(handle))
                    {
                        // Restoring before SetForegroundWindow matters because a minimized window
                        // stays iconic even when it is given focus.
                        ShowWindow(handle, SW_RESTORE);
                    }
                    SetForegroundWindow(handle);
                    return;
                }
            }
        }

        /// <summary>
        /// _mutex is non-null only in the instance that created the mutex, which is also the only
        /// instance that may release it.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Release the single-instance mutex so a future launch can run
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Represents a confirmation entry in the Acceptance History panel.
    /// Holds the chat text that was approved and splits out the PowerShell command
    /// it contains.
    /// </summary>
    public class AcceptanceHistory
    {
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Time of day the dialog was accepted, formatted as HH:mm:ss.
        /// </summary>
        public string Time => Timestamp.ToString("HH:mm:ss");

        /// <summary>
        /// Full chat text of the accepted confirmation.
        /// </summary>
        public string FullPrompt { get; set; } = "";

        /// <summary>
        /// Path to the agent workspace folder.
        /// </summary>
        public string FolderPath { get; set; } = "";

        /// <summary>Text in the chat before the PowerShell command.</summary>
        public string PromptPrefix => ParsePowerShellCommand().Prefix;

        /// <summary>The PowerShell command itself.</summary>
        public string PowerShellCommand => ParsePowerShellCommand().Command;

        /// <summary>Text in the chat AFTER the PowerShell command.</summary>
        public string PromptSuffix => ParsePowerShellCommand().Suffix;

        /// <summary>Splits FullPrompt into prefix, command, and suffix.</summary>
        private (string Prefix, string Command, string Suffix) ParsePowerShellCommand()
        {
            // For null, empty or whitespace input the whole text becomes the prefix and the
            // command stays empty, so the history row shows the raw text unchanged.
            if (string.IsNullOrWhiteSpace(FullPrompt))
                return (FullPrompt, "", "");
            
            // Only the first six whitespace-separated words are checked for "pwsh"
            // (case-insensitive). A prompt that mentions pwsh later on is treated as plain text.
            bool isPs = FullPrompt.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                                  .Take(6)
                                  .Any(w => w.Contains("pwsh", StringComparison.OrdinalIgnoreCase));

            if (!isPs)
                return (FullPrompt, "", "");
            
            // "command?:" is tried first, then "command:". The skip below is the length of the
            // marker that matched.
            int commandIdx = FullPrompt.IndexOf("command?:");
            int markerLength = "command?:".Length;
            if (commandIdx == -1)
            {
                commandIdx = FullPrompt.IndexOf("command:");
                markerLength = "command:".Length;
            }
                
            if (commandIdx == -1)
            {
                // Support single backtick code blocks.
                int backtickStart = FullPrompt.IndexOf('`');
                if (backtickStart >= 0)
                {
                    // A single backtick without a closing one falls through and returns the whole
                    // text as the prefix. Only the first pair of backticks is used.
                    int backtickEnd = FullPrompt.IndexOf('`', backtickStart + 1);
                    if (backtickEnd >= 0)
                    {
                        return (FullPrompt.Substring(0, backtickStart),
                                FullPrompt.Substring(backtickStart + 1, backtickEnd - backtickStart - 1),
                                FullPrompt.Substring(backtickEnd + 1));
                    }
                }
                return (FullPrompt, "", "");
            }
            
            int cmdStart = commandIdx + markerLength;

            // Returns early when the marker ends the string, so the Substring calls below never
            // start past the end.
            if (cmdStart >= FullPrompt.Length)
                return (FullPrompt, "", "");

            // Skip any trailing whitespace right after "command: "
            while (cmdStart < FullPrompt.Length && char.IsWhiteSpace(FullPrompt[cmdStart]))
                cmdStart++;
                
            // The command ends at the first ". Press" after its start. If none is found it runs to
            // the end, and the suffix is then empty.
            int cmdEnd = FullPrompt.IndexOf(". Press", cmdStart);
            if (cmdEnd == -1)
                cmdEnd = FullPrompt.Length;

            // The prefix includes the marker and any whitespace after it, so prefix + command +
            // suffix rebuilds the text apart from the trimmed command.
            string prefix = FullPrompt.Substring(0, cmdStart);
            string command = FullPrompt.Substring(cmdStart, cmdEnd - cmdStart).Trim();
            string suffix = cmdEnd < FullPrompt.Length ? FullPrompt.Substring(cmdEnd) : "";
            return (prefix, command, suffix);
        }
    }
}
