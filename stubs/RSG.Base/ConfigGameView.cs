// Stand-in for the maker's base library (RSG.Base.ConfigParser): the tools configuration, read from
// %RS_TOOLSROOT%/tools.config ("name=value" lines), with only the members that this project's code
// calls.
using System;
using System.Collections.Generic;
using System.IO;

namespace RSG.Base.ConfigParser
{
    public class ConfigCoreView
    {
        private readonly string _logMailAddresses;

        internal ConfigCoreView(string logMailAddresses)
        {
            _logMailAddresses = logMailAddresses;
        }

        public string[] GetLogMailAddresses()
        {
            return _logMailAddresses.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }

    public class ConfigGameView : IDisposable
    {
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>();

        public ConfigGameView()
        {
            string path = Environment.ExpandEnvironmentVariables("%RS_TOOLSROOT%/tools.config");
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && !line.StartsWith("#"))
                {
                    _settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            ConfigCoreView = new ConfigCoreView(_settings["log_mail_addresses"]);
        }

        public ConfigCoreView ConfigCoreView { get; private set; }

        public string UserEmailAddress
        {
            get { return _settings["user_email_address"]; }
        }

        public string LogMailServerHost
        {
            get { return _settings["log_mail_server_host"]; }
        }

        public int LogMailServerPort
        {
            get { return int.Parse(_settings["log_mail_server_port"]); }
        }

        public void Dispose()
        {
        }
    }
}
