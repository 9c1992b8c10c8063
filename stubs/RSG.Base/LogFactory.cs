// Stand-in for the maker's base library (RSG.Base.Logging): attaches the console and the universal
// log file to the application log, with only the members that this project's code calls.
using System;
using System.Collections.Generic;
using System.IO;
using RSG.Base.Logging.Universal;

namespace RSG.Base.Logging
{
    public static class LogFactory
    {
        private static readonly List<UniversalLogFile> _files = new List<UniversalLogFile>();

        /// <summary>
        /// Prints each message of the application log on the console, with its level.
        /// </summary>
        public static void CreateApplicationConsoleLogTarget()
        {
            Log.StaticLog.Logged += msg => Console.WriteLine("[{0}] {1}", msg.MsgType, msg.Msg);
        }

        /// <summary>
        /// Writes the log to %RS_TOOLSROOT%/logs/&lt;application name&gt;.ulog, a new file each
        /// run, each message as it arrives.
        /// </summary>
        public static void CreateUniversalLogFile(Log log)
        {
            string toolsRoot = Environment.GetEnvironmentVariable("RS_TOOLSROOT");
            if (String.IsNullOrEmpty(toolsRoot))
            {
                throw new InvalidOperationException("RS_TOOLSROOT is not set");
            }
            string logs = Directory.CreateDirectory(Path.Combine(toolsRoot, "logs")).FullName;
            string path = Path.Combine(logs, Log.ApplicationName + ".ulog");
            File.Delete(path);

            UniversalLogFile file = new UniversalLogFile();
            file.Init(path, true, false);
            log.Logged += file.Write;
            _files.Add(file);
        }

        public static void ApplicationShutdown()
        {
            Console.Out.Flush();
            foreach (UniversalLogFile file in _files)
            {
                file.Close();
            }
            _files.Clear();
        }
    }
}
