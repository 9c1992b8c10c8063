// Stand-in for the maker's base library (RSG.Base.Logging): the application log that this
// project's code writes to, with only the members that it calls.
using System;
using System.Reflection;
using RSG.Base.Logging.Universal;

namespace RSG.Base.Logging
{
    /// <summary>
    /// The application's log. Each message goes to every target that LogFactory attached.
    /// </summary>
    public class Log
    {
        public static Log StaticLog { get; } = new Log();

        public bool HasWarnings { get; private set; }
        public bool HasErrors { get; private set; }

        internal event Action<UniversalLogMessage> Logged;

        internal static string ApplicationName
        {
            get { return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name; }
        }

        public static void Log__Message(string format, params object[] args)
        {
            StaticLog.Write("message", format, args);
        }

        public static void Log__Warning(string format, params object[] args)
        {
            StaticLog.HasWarnings = true;
            StaticLog.Write("warning", format, args);
        }

        public static void Log__Error(string format, params object[] args)
        {
            StaticLog.HasErrors = true;
            StaticLog.Write("error", format, args);
        }

        public static void Log__Profile(string format, params object[] args)
        {
            StaticLog.Write("profile", format, args);
        }

        public static void Log__Exception(Exception ex, string format, params object[] args)
        {
            StaticLog.HasErrors = true;
            StaticLog.Write("error", format, args);
        }

        /// <summary>
        /// The text is formatted only when arguments are given, so a line that holds braces is
        /// logged as it is.
        /// </summary>
        private void Write(string type, string format, object[] args)
        {
            string text = (args != null && args.Length > 0) ? String.Format(format, args) : format;
            UniversalLogMessage msg = new UniversalLogMessage() { MsgType = type, Context = ApplicationName, Msg = text, Timestamp = DateTime.Now };
            Action<UniversalLogMessage> logged = Logged;
            if (logged != null)
            {
                logged(msg);
            }
        }
    }
}
