namespace Game.Server;

/// <summary>Logs go to the console, and from there to the web console too.</summary>
public sealed class GameLogProvider : ILoggerProvider {
    /// <summary>
    /// The category name is not used.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Sink();

    public void Dispose() { }

    /// <summary>Information and above only - debug and trace output would bury the console.</summary>
    private sealed class Sink : ILogger {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) {
            // Log can be called without IsEnabled being checked first, so the level is checked
            // again here.
            if (logLevel < LogLevel.Information) {
                return;
            }
            // One console line each.
            foreach (string line in (formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception)).Split('\n')) {
                ConsoleHub.Write(logLevel, line.TrimEnd('\r'));
            }
        }
    }
}
