// Stand-in for the maker's EPNetUtils logging library (EPNetUtils.Core.LogLevel and
// EPNetUtils.Helper.Log.CallbackLogManager), which is not to be had: only the members that
// EPNetUpdaterIPC calls, handing each log line to the callback its creator gives.
using EPNetUtils.Core;
using System;

namespace EPNetUtils.Core
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error
    }
}

namespace EPNetUtils.Helper.Log
{
    public class CallbackLogManager
    {
        readonly Action<string> _callback;

        public CallbackLogManager(Action<string> callback)
        {
            _callback = callback;
        }

        public void WriteLog(Type source, LogLevel level, string message)
        {
            _callback(String.Format("{0} [{1}] {2}", level, source.Name, message));
        }

        public void InfoFormat(Type source, string format, params object[] args)
        {
            WriteLog(source, LogLevel.Info, String.Format(format, args));
        }

        public void WarnFormat(Type source, string format, params object[] args)
        {
            WriteLog(source, LogLevel.Warn, String.Format(format, args));
        }

        public void ErrorFormat(Type source, string format, params object[] args)
        {
            WriteLog(source, LogLevel.Error, String.Format(format, args));
        }

        public void Warn(Type source, Exception e)
        {
            WriteLog(source, LogLevel.Warn, e.ToString());
        }

        public void Error(Type source, Exception e)
        {
            WriteLog(source, LogLevel.Error, e.ToString());
        }
    }
}
