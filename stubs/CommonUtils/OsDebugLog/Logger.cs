// Stand-in for the maker's CommonUtils.OsDebugLog: the logger that the BA, IDK and SystemInformation write to.
// Each line goes to standard error, where a run can read it.
namespace CommonUtils.OsDebugLog
{
    using System;

    public enum LogLevel
    {
        Trace,
        Verbose,
        Debug,
        Info,
        Warning,
        Error,

        // Upper-case names that the detect stage and the SMBIOS tables use.
        DEBUG = Debug,
        INFO = Info,
        ERROR = Error,
    }

    public sealed class Logger
    {
        private static readonly object _lock = new object();

        public static Logger Instance { get; } = new Logger();

        private Logger()
        {
        }

        public void Log(LogLevel level, string message)
        {
            lock (_lock)
            {
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
            }
        }
    }
}
