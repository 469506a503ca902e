/*
 * Runs a named-pipe server that extensions connect to, gives each connection its own reading task,
 * and treats every non-empty line it reads as one JSON message routed to the main window or a
 * session monitor on the UI dispatcher. The first windowId seen on a connection registers that
 * connection's writer in a shared registry. SendToExtension and SendRawToExtension use that
 * registry to push replies back to one session until the connection's handler removes the entry
 * when it ends. Start must run before any extension can connect, and Stop cancels the accept loop
 * and waits briefly for it to finish.
 */
using System.Diagnostics;
using System.Text.Json;
using System.IO;
using System.Windows;
using System.IO.Pipes;
using System.Threading;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace AutomationProject
{
    /// <summary>
    /// Manages Named Pipe communication between the VS Code extension and YesVibe.
    /// 
    /// Protocol:
    ///   Extension → YesVibe: {"type":"startMonitoring","windowId":"abc123"}
    ///   Extension → YesVibe: {"type":"stopMonitoring","windowId":"abc123"}
    ///   Extension ← YesVibe: {"type":"...","windowId":"abc123"}
    /// </summary>
    public class ExtensionBridge
    {
        /// <summary>
        /// Every server instance is created under this one name, so the extension side must open
        /// the same name to reach it.
        /// </summary>
        private const string PIPE_NAME = "YesVibe";
        /// <summary>
        /// Used both as the debug log sink and as the router target; its monitor list is only read
        /// inside Dispatcher callbacks.
        /// </summary>
        private readonly MainWindow _mainWindow;
        
        // per-session connection registry
        /// <summary>
        /// The registry is written from several client handler tasks and read from the UI thread,
        /// so it is a ConcurrentDictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, StreamWriter> _connections = new();
        /// <summary>
        /// Created by Start and cancelled by Stop; the accept loop and its pending
        /// WaitForConnectionAsync observe this token, while running client handlers do not.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Kept only so Stop can wait on the accept loop.
        /// </summary>
        private Task? _serverTask;

        public ExtensionBridge(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        /// <summary>Send a message to a specific extension's pipe connection.</summary>
        public void SendToExtension(string sessionId, string messageType)
        {
            // A session with no registered connection is skipped silently, with no log entry.
            if (_connections.TryGetValue(sessionId, out var writer))
            {
                try
                {
                    // The anonymous type serializes with exactly these lowercase property names,
                    // and WriteLine ends the message with a newline so each message is one line.
                    var json = JsonSerializer.Serialize(new { type = messageType, windowId = sessionId });
                    writer.WriteLine(json);
                    writer.Flush();
                    _mainWindow.WriteToDebugLog($"Sent to extension ({sessionId}): {messageType}");
                }
                catch (Exception ex)
                {
                    // This writer is shared with the connection's handler task; a failed write is
                    // only logged, and the registry entry stays until that handler's cleanup
                    // removes it.
                    _mainWindow.WriteToDebugLog($"Error sending to extension: {ex.Message}");
                }
            }
        }

        /// <summary>Get list of session IDs currently connected via pipe.</summary>
        public IReadOnlyList<string> GetConnectedSessionIds()
        {
            // ToList takes a snapshot, so callers can iterate it while connections register or
            // disconnect on other threads.
            return _connections.Keys.ToList();
        }

        /// <summary>Send a raw JSON message to a session's pipe connection.</summary>
        public void SendRawToExtension(string sessionId, string jsonMessage)
        {
            if (_connections.TryGetValue(sessionId, out var writer))
            {
                try
                {
                    // Unlike SendToExtension, nothing is wrapped and no newline is appended, so
                    // the caller's string is sent exactly as given.
                    writer.Write(jsonMessage);
                    writer.Flush();
                    _mainWindow.WriteToDebugLog($"Sent raw message to extension ({sessionId})");
                }
                catch (Exception ex)
                {
                    _mainWindow.WriteToDebugLog($"Error sending raw message to extension: {ex.Message}");
                }
            }
        }

        /// <summary>Start the Named Pipe server on a background task.</summary>
        public void Start()
        {
            // The token is read before Task.Run starts the loop, so a later Stop reaches the loop
            // through this same source.
            _cts = new CancellationTokenSource();
            _serverTask = Task.Run(() => ServerLoop(_cts.Token));
            _mainWindow.WriteToDebugLog("Named Pipe server started");
        }

        /// <summary>Stop the Named Pipe server.</summary>
        public void Stop()
        {
            _cts?.Cancel();
            // Wait returns after 1000 ms even if the loop has not ended, and client handlers are
            // not waited for at all.
            _serverTask?.Wait(1000); // Wait up to 1s for clean shutdown
            _mainWindow.WriteToDebugLog("Named Pipe server stopped");
        }

        private async Task ServerLoop(CancellationToken cancellationToken)
        {
            // Each pass creates a fresh server instance; once a client connects, the loop goes
            // straight back to waiting, so another extension can connect while earlier ones are
            // still being served.
            while (!cancellationToken.IsCancellationRequested)
            {
                // Until it is handed to HandleClient, the loop disposes the pipe when the wait is
                // cancelled or fails.
                NamedPipeServerStream? pipeServer = null;
                try
                {
                    // MaxAllowedServerInstances lets one instance per connected client coexist
                    // with the one still waiting; Asynchronous is the option that lets the
                    // connection wait be awaited with a cancellation token.
                    pipeServer = new NamedPipeServerStream(
                        PIPE_NAME,
                        PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous
                    );

                    _mainWindow.WriteToDebugLog("Waiting for extension connection...");
                    await pipeServer.WaitForConnectionAsync(cancellationToken);
                    _mainWindow.WriteToDebugLog("Extension connected!");

                    // The handler is not awaited; from here HandleClient owns pipeServer and
                    // disposes it, and the token only stops the task from starting if cancellation
                    // has already happened.
                    _ = Task.Run(() => HandleClient(pipeServer), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation while waiting means Stop was called, so the unconnected
                    // instance is disposed and the loop ends.
                    pipeServer?.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    pipeServer?.Dispose();
                    _mainWindow.WriteToDebugLog($"Pipe server error: {ex.Message}");
                    // This delay keeps a failure that repeats on every attempt from spinning the
                    // loop. Cancellation during the delay ends the loop like cancellation above.
                    try
                    {
                        await Task.Delay(1000, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads one line at a time until EOF, an IOException, the pipe disconnecting, any other
        /// exception, or more than ten empty lines in a row.
        /// </summary>
        private async Task HandleClient(NamedPipeServerStream pipeServer)
        {
            StreamReader? reader = null;
            StreamWriter? writer = null;  // kept open for outgoing messages
            string? currentSessionId = null;  // track which session this connection belongs to
            try
            {
                _mainWindow.WriteToDebugLog($"HandleClient started.");
                
                // leaveOpen on both wrappers lets the reader and writer share the one pipe stream,
                // which the finally block disposes last.
                reader = new StreamReader(pipeServer, System.Text.Encoding.UTF8, false, 1024, leaveOpen: true);
                // AutoFlush pushes each write onto the pipe at once, which matters because
                // SendToExtension also writes through this writer from other threads.
                writer = new StreamWriter(pipeServer, System.Text.Encoding.UTF8, 1024, leaveOpen: true) { AutoFlush = true };
                
                // Counts consecutive empty lines and resets on any non-empty one; for example,
                // eleven empty lines in a row end the connection after about ten 100 ms pauses.
                int emptyReadCount = 0;
                
                while (pipeServer.IsConnected)
                {
                    try
                    {
                        string? line = await reader.ReadLineAsync();
                        
                        // ReadLineAsync returns null once the client has closed its end of the
                        // pipe.
                        if (line == null) // EOF
                        {
                            break;
                        }
                        
                        if (string.IsNullOrEmpty(line))
                        {
                            emptyReadCount++;
                            if (emptyReadCount > 10)
                            {
                                break;
                            }
                            await Task.Delay(100);
                            continue;
                        }
                        
                        emptyReadCount = 0;
                        
                        // Peek at the JSON to extract the windowId for connection registry
                        try
                        {
                            // This parse is separate from HandleMessage so that a message of any
                            // type carrying a windowId can register the connection. Only the first
                            // windowId binds: if the first message carries "abc" and a later one
                            // "xyz", replies still go only through "abc".
                            var peek = JsonSerializer.Deserialize<JsonElement>(line);
                            if (peek.TryGetProperty("windowId", out var widProp))
                            {
                                string? wid = widProp.GetString();
                                if (wid != null && currentSessionId == null)
                                {
                                    currentSessionId = wid;
                                    // The indexer overwrites, so if another connection already
                                    // registered this windowId, this newer connection takes its
                                    // place.
                                    _connections[wid] = writer;
                                    _mainWindow.WriteToDebugLog($"Registered pipe connection for session: {wid}");
                                }
                            }
                        }
                        catch { /* Not valid JSON or no windowId — fine */ }

                        // Runs even when the peek above failed, and HandleMessage catches its own
                        // errors, so one bad line does not close the connection.
                        HandleMessage(line);
                    }
                    catch (IOException ioEx)
                    {
                        // An IOException ends only this connection; any other exception thrown
                        // inside the loop reaches the outer catch and also ends it.
                        _mainWindow.WriteToDebugLog($"IO error reading: {ioEx.Message}");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _mainWindow.WriteToDebugLog($"Client handler error: {ex.Message}\nStack: {ex.StackTrace}");
            }
            finally
            {
                // Clean up this connection only (other extensions may still be connected)
                if (currentSessionId != null)
                {
                    // The entry is removed only while it still holds this connection's writer, so
                    // a newer connection that has since registered the same windowId stays.
                    _connections.TryRemove(KeyValuePair.Create(currentSessionId, writer!));
                    // The log line is written whether or not TryRemove found a matching entry.
                    _mainWindow.WriteToDebugLog($"Removed pipe connection for session: {currentSessionId}");
                }
                // The reader and writer go first because they were opened with leaveOpen and do
                // not close the pipe themselves.
                reader?.Dispose();
                writer?.Dispose();
                pipeServer?.Dispose();
                _mainWindow.WriteToDebugLog("Extension disconnected");
            }
        }

        /// <summary>
        /// The type field selects the handler, compared exactly and case-sensitively; an unknown
        /// type, or a null from deserializing a JSON null, does nothing. Dispatcher.Invoke holds
        /// the reading task until the UI thread has run the handler, while buttonState and idle use
        /// InvokeAsync so the reader does not wait for the monitor's async work.
        /// </summary>
        private void HandleMessage(string json)
        {
            try
            {
                // System.Text.Json matches property names case-sensitively by default, so the JSON
                // keys must match the lowercase ExtensionMessage properties.
                var message = JsonSerializer.Deserialize<ExtensionMessage>(json);
                if (message == null) return;

                if (message.type == "workspace")
                {
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        _mainWindow.WriteToDebugLog($"[PIPE] Received workspace message: path={message.path}, windowId={message.windowId}, autoStart={message.autoStartMonitoring}, hasExePath={message.hasExecutablePath}");
                        // Register the Copilot chat window as a monitoring window
                        _mainWindow.RegisterWorkspace(
                            message.path,
                            message.pid,
                            message.windowId,
                            message.workspaceName,
                            message.ppid,
                            message.autoStartMonitoring,
                            message.hasExecutablePath
                        );
                    });
                }
                else if (message.type == "disconnect")
                {
                    // Extension reported that the workspace disconnected
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        _mainWindow.HandleWorkspaceDisconnect(message.windowId, message.path);
                    });
                }
                else if (message.type == "buttonState")
                {
                    // Extension button grid changed state (e.g., Stop button appeared/disappeared)
                    _mainWindow.Dispatcher.InvokeAsync(async () =>
                    {
                        // Route directly to the monitor with matching windowId
                        var monitor = _mainWindow._monitors.FirstOrDefault(m => m.SessionId == message.windowId);
                        // A message whose windowId matches no monitor, or matches one that is not
                        // monitoring, is dropped, and so is any state other than "send" or "stop".
                        if (monitor != null && !monitor.IsMonitoring) return;
                        if (monitor != null)
                        {
                            if (message.state == "send")
                            {
                                await monitor.OnButtonStateChanged("send");
                            }
                            else if (message.state == "stop")
                            {
                                await monitor.OnButtonStateChanged("stop");
                            }
                        }
                    });
                }
                else if (message.type == "idle")
                {
                    // Agent idle signal
                    _mainWindow.Dispatcher.InvokeAsync(async () =>
                    {
                        // Route directly to the monitor with matching windowId
                        var monitor = _mainWindow._monitors.FirstOrDefault(m => m.SessionId == message.windowId);
                        // The idle signal is passed on only to a monitor that is currently
                        // monitoring.
                        if (monitor != null && monitor.IsMonitoring)
                        {
                            await monitor.OnCopilotIdle();
                        }
                    });
                }
                else if (message.type == "themeUpdate")
                {
                    // Store the button color sent by the extension
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        // The color is applied whether or not the monitor is monitoring; if the
                        // message had no buttonColor, ExtensionMessage's default is passed.
                        var monitor = _mainWindow._monitors.FirstOrDefault(m => m.SessionId == message.windowId);
                        if (monitor != null)
                        {
                            monitor.SetButtonColor(message.buttonColor);
                        }
                    });
                }
                else if (message.type == "startMonitoring")
                {
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        var monitor = _mainWindow._monitors.FirstOrDefault(m => m.SessionId == message.windowId);
                        // The IsMonitoring checks here and below make a repeated start or stop
                        // message do nothing.
                        if (monitor != null && !monitor.IsMonitoring)
                        {
                            monitor.StartMonitoring();
                        }
                    });
                }
                else if (message.type == "stopMonitoring")
                {
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        var monitor = _mainWindow._monitors.FirstOrDefault(m => m.SessionId == message.windowId);
                        if (monitor != null && monitor.IsMonitoring)
                        {
                            monitor.StopMonitoring();
                        }
                    });
                }
                else if (message.type == "acceptConfirmed")
                {
                    // Extension clicked a confirmation button for this session —
                    // log + record acceptance history.
                    _mainWindow.Dispatcher.Invoke(() =>
                    {
                        var monitor = _mainWindow._monitors.FirstOrDefault(m => m.SessionId == message.windowId);
                        // Lists every monitor's SessionId in this log line, with "?" for a null
                        // one, to show why a windowId did or did not match.
                        _mainWindow.WriteToDebugLog($"[acceptConfirmed] windowId={message.windowId}, monitor={monitor?.FolderPath ?? "NULL"}, monitors=[{string.Join("|", _mainWindow._monitors.Select(m => m.SessionId ?? "?"))}]");
                        if (monitor != null)
                        {
                            // A missing buttonName becomes "Allow", and a missing contextHint is
                            // replaced by a placeholder naming the button, which is then recorded
                            // as the history text.
                            string buttonName = message.buttonName ?? "Allow";
                            string chatText = message.contextHint ?? $"[Extension accepted: {buttonName}]";
                            monitor.AddLog($"  ✅ Extension clicked '{buttonName}' via command");
                            _mainWindow.AddAcceptanceHistory(chatText, monitor.FolderPath ?? "");
                            _mainWindow.WriteToDebugLog($"[PID:{monitor.ProcessId}] Extension acceptConfirmed: {buttonName}");
                        }
                        else
                        {
                            // Fallback: windowId did not match any monitor.
                            // Find the monitor by scanning for any monitoring session.
                            var fallbackMonitor = _mainWindow._monitors.FirstOrDefault(m => m.IsMonitoring);
                            if (fallbackMonitor != null)
                            {
                                string buttonName = message.buttonName ?? "Allow";
                                string chatText = message.contextHint ?? $"[Extension accepted: {buttonName}]";
                                fallbackMonitor.AddLog($"  ✅ Extension clicked '{buttonName}' via command (fallback match)");
                                _mainWindow.AddAcceptanceHistory(chatText, fallbackMonitor.FolderPath ?? "");
                                _mainWindow.WriteToDebugLog($"[PID:{fallbackMonitor.ProcessId}] Extension acceptConfirmed (fallback): {buttonName}");
                            }
                            else
                            {
                                _mainWindow.WriteToDebugLog($"[acceptConfirmed] No monitor found for windowId={message.windowId} and no fallback available");
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _mainWindow.WriteToDebugLog($"Error parsing message: {ex.Message}");
            }
        }

    }

    /// <summary>
    /// Message format from the extension to YesVibe.
    /// </summary>
    public class ExtensionMessage
    {
        /// <summary>
        /// The handlers compare this exact, case-sensitive string, so any other spelling makes
        /// HandleMessage ignore the message.
        /// </summary>
        public string type { get; set; } = ""; // "workspace", "disconnect", "buttonState", "idle", "themeUpdate", "startMonitoring", "stopMonitoring", "acceptConfirmed"
        public string path { get; set; } = ""; // workspace path
        public int pid { get; set; }
        /// <summary>
        /// A message without a windowId neither registers its connection nor matches a monitor;
        /// only acceptConfirmed still acts on it, through the fallback.
        /// </summary>
        public string? windowId { get; set; }
        public string? workspaceName { get; set; }
        public int ppid { get; set; }
        public bool autoStartMonitoring { get; set; }
        public bool hasExecutablePath { get; set; }
        public string? state { get; set; } // "send" or "stop" — for buttonState events
        public string? buttonName { get; set; }
        public string? contextHint { get; set; }
        /// <summary>
        /// This default stays in place when the JSON omits buttonColor.
        /// </summary>
        public string buttonColor { get; set; } = "#337ACC"; // Hex color for the custom mode button
    }
}
