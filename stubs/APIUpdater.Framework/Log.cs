// Replacement of the host's updater framework: logging.
using System;

namespace APIUpdater.Framework.Log;

public enum LogLevel { Debug, Info, Warning, Error }

public interface IAPIUpdaterListener
{
    void Log(LogLevel level, string format, params object[] args);
}

public class ConsoleUpdateListener(LogLevel minimumLevel, string prefix) : IAPIUpdaterListener
{
    public void Log(LogLevel level, string format, params object[] args)
    {
        if (level >= minimumLevel)
            Console.Error.WriteLine("[{0}] {1}: {2}", prefix, level, string.Format(format, args));
    }
}

public static class LoggingService
{
    public static void LogInvalidExpressionInMethodRetargeting(IAPIUpdaterListener listener, string expression, string location, string retargeting) =>
        listener.Log(LogLevel.Warning, "{0}: '{1}' is not a method call and cannot be retargeted ({2}). Please, fix this manually.", location, expression, retargeting);
}
