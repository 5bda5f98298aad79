/*
 * Appends log lines at Information level and above to a daily file in one directory, and every
 * logger from a provider shares a single lock so appends from different categories don't
 * interleave.
 */
using Microsoft.Extensions.Logging;

namespace CydaTra.Connector;

/// <summary>Simple file logger writing one file per day.</summary>
internal sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _dir;
    private readonly object _gate = new();

    public FileLoggerProvider(string dir) => _dir = dir;

    public ILogger CreateLogger(string categoryName) => new FileLogger(_dir, categoryName, _gate);

    public void Dispose() { }
}

internal sealed class FileLogger : ILogger
{
    private readonly string _dir;
    private readonly string _category;
    private readonly object _gate;

    public FileLogger(string dir, string category, object gate)
    {
        _dir = dir;
        _category = category;
        _gate = gate;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var ts = DateTimeOffset.Now.ToString("o");
        var msg = $"{ts} {logLevel} {_category}: {formatter(state, exception)}";
        if (exception is not null) msg += Environment.NewLine + exception;
        // The file name uses the UTC date while each line's timestamp is local time, so entries
        // near midnight can sit in a file whose date differs from their timestamp.
        var file = Path.Combine(_dir, $"connector-{DateTime.UtcNow:yyyyMMdd}.log");
        lock (_gate)
        {
            // AppendAllText creates the file but not the directory, so the directory must already
            // exist.
            File.AppendAllText(file, msg + Environment.NewLine);
        }
    }
}
