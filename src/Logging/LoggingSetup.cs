using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace DravaTo.Logging;

/// <summary>
/// Serilog set-up: the log window's sink, with a level switch that the window's debug box turns.
/// </summary>
public static class LoggingSetup
{
    private static readonly LoggingLevelSwitch LevelSwitch = new(LogEventLevel.Information);

    public static bool IsDebugEnabled => LevelSwitch.MinimumLevel <= LogEventLevel.Debug;

    public static void Configure()
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(LevelSwitch)
            .WriteTo.Sink(UiLogSink.Instance)
            .CreateLogger();
    }

    public static void SetDebug(bool enabled)
    {
        LevelSwitch.MinimumLevel = enabled ? LogEventLevel.Debug : LogEventLevel.Information;
    }
}
