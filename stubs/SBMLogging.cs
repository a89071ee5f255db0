// Stand-in for the outside SBM.Logging library, which no registry serves: only the members that
// Neon calls, written from those callers.
using System;

namespace SBM.Logging
{
    public enum LogLevel
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4,
    }

    public interface ISBMLog
    {
        void Log(string format, params object[] args);
        void LogError(string format, params object[] args);
        void LogException(Exception exception);
        void LogException(string format, params object[] args);
        void LogWarning(string format, params object[] args);
        void SetLogLevel(LogLevel level);
        void SetUserID(int userID);
    }
}
