/*
 * Prints log lines to the console when their level reaches a single static threshold. Each helper
 * hands its level to Write, which compares it with the level set by SetOutLevel, WARN until
 * changed.
 */
using System;

namespace JalvaRo.Utilities
{
    public enum LogLevel
    {
        DEBUG,
        INFO,
        WARN,
        ERROR
    }

    /// <summary>
    /// Writes the SDK's lines at or above the chosen level to the console.
    /// </summary>
    internal static class Logger
    {
        private static LogLevel _outLevel = LogLevel.WARN;

        internal static void SetOutLevel(LogLevel level)
        {
            _outLevel = level;
        }

        internal static void Debug(string message) => Write(LogLevel.DEBUG, message);

        internal static void Info(string message) => Write(LogLevel.INFO, message);

        internal static void Warn(string message) => Write(LogLevel.WARN, message);

        internal static void Error(string message) => Write(LogLevel.ERROR, message);

        private static void Write(LogLevel level, string message)
        {
            // Compares by enum order, with DEBUG lowest: at WARN, Debug and Info lines are
            // dropped.
            if (level >= _outLevel)
            {
                Console.WriteLine($"[JalvaRo] {DateTime.UtcNow.ToString(APIConstants.DateTimeFormat)} {level}: {message}");
            }
        }
    }
}
