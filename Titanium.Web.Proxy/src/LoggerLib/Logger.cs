using System;

namespace LoggerLib
{
    /// <summary>
    /// Writes one log line, with the time and level, to standard error.
    /// </summary>
    public class Logger
    {
        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARN,
            ERROR
        };

        public static void LOG(string message, LogLevel level = LogLevel.INFO)
        {
            Console.Error.WriteLine(String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message));
        }
    }
}
