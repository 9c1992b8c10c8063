// Stand-in for the maker's base library (RSG.Base.OS): a small working command-line parser with
// only the members that this project calls.
using System;
using System.Collections.Generic;
using System.Text;

namespace RSG.Base.OS
{
    /// <summary>
    /// One option that Getopt knows: its long name, whether it takes a value, its letter and what
    /// it is for.
    /// </summary>
    public class LongOption
    {
        public enum ArgType
        {
            None,
            Required,
            Optional
        }

        public string Name { get; private set; }
        public ArgType Type { get; private set; }
        public char Letter { get; private set; }
        public string Description { get; private set; }

        public LongOption(string name, ArgType type, char letter, string description)
        {
            Name = name;
            Type = type;
            Letter = letter;
            Description = description;
        }
    }

    /// <summary>
    /// Parses "--name", "--name=value", "--name value" (Required only), "-c" and "-c value"
    /// (Required only). An Optional value is taken only from "=". Arguments that are not options
    /// are skipped.
    /// </summary>
    public class Getopt
    {
        private readonly LongOption[] _options;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public Getopt(string[] args, LongOption[] options)
        {
            _options = options;
            for (int i = 0; i < args.Length; ++i)
            {
                string arg = args[i];
                bool isLong = arg.StartsWith("--");
                if (!isLong && (arg.Length < 2 || arg[0] != '-'))
                {
                    continue;
                }

                string name = arg.Substring(isLong ? 2 : 1);
                string value = null;
                int equals = name.IndexOf('=');
                if (equals >= 0)
                {
                    value = name.Substring(equals + 1);
                    name = name.Substring(0, equals);
                }

                LongOption option = Array.Find(options, o => isLong ? o.Name == name : name.Length == 1 && o.Letter == name[0]);
                if (option == null)
                {
                    Console.Error.WriteLine("Unknown option {0}", arg);
                    continue;
                }

                if (option.Type == LongOption.ArgType.Required && value == null && i + 1 < args.Length)
                {
                    value = args[++i];
                }
                if (option.Type == LongOption.ArgType.Required && value == null)
                {
                    Console.Error.WriteLine("Option {0} requires a value", arg);
                    continue;
                }
                _values[option.Name] = (option.Type == LongOption.ArgType.None) ? null : value;
            }
        }

        public bool HasOption(string name)
        {
            return _values.ContainsKey(name);
        }

        /// <summary>
        /// The option's value, or null when it was not given or has none.
        /// </summary>
        public string this[string name]
        {
            get
            {
                string value;
                _values.TryGetValue(name, out value);
                return value;
            }
        }

        public string Usage()
        {
            StringBuilder usage = new StringBuilder("Options:");
            foreach (LongOption option in _options)
            {
                string value = (option.Type == LongOption.ArgType.Required) ? " <value>" :
                    (option.Type == LongOption.ArgType.Optional) ? "[=<value>]" : "";
                usage.AppendFormat("\n  -{0}, --{1,-30} {2}", option.Letter, option.Name + value, option.Description);
            }
            return usage.ToString();
        }
    }
}
