using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace DravaTo.Logging;

/// <summary>
/// Serilog sink behind the log window: keeps the most recent formatted lines and hands each new
/// line to the subscribers. Events may come from any thread.
/// </summary>
public sealed class UiLogSink : ILogEventSink
{
    private const int MaxLines = 2000;

    public static UiLogSink Instance { get; } = new UiLogSink();

    private readonly MessageTemplateTextFormatter _formatter =
        new("{Timestamp:HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
    private readonly Queue<string> _lines = new();
    private readonly object _sync = new();
    private Action<string> _subscribers;

    private UiLogSink()
    {
    }

    public void Emit(LogEvent logEvent)
    {
        var writer = new StringWriter();
        _formatter.Format(logEvent, writer);
        var line = writer.ToString().TrimEnd('\r', '\n');

        lock (_sync)
        {
            _lines.Enqueue(line);
            if (_lines.Count > MaxLines)
                _lines.Dequeue();
            // Handed on under the lock, so a line is either in a new subscriber's snapshot or
            // reaches its handler, never both and never neither.
            _subscribers?.Invoke(line);
        }
    }

    /// <summary>Adds the handler and returns the lines kept so far, as one step.</summary>
    public void Subscribe(Action<string> handler, out IReadOnlyList<string> snapshot)
    {
        lock (_sync)
        {
            snapshot = _lines.ToArray();
            _subscribers += handler;
        }
    }

    public void Unsubscribe(Action<string> handler)
    {
        lock (_sync)
        {
            _subscribers -= handler;
        }
    }

    public void Clear()
    {
        lock (_sync)
        {
            _lines.Clear();
        }
    }
}
