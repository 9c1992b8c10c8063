// Stand-in for the maker's base library (RSG.Base.Logging.Universal): universal log messages and
// the .ulog file that holds them, with only the members that this project's code calls. A .ulog
// file holds one message a line, as a JSON object with the message's fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RSG.Base.Logging.Universal
{
    public class UniversalLogMessage
    {
        public string MsgType { get; set; }
        public string Context { get; set; }
        public string Msg { get; set; }
        public DateTime Timestamp { get; set; }
        public string ObjectContext { get; set; }

        /// <summary>
        /// The text of the field of that name; "" when the message has no such field.
        /// </summary>
        public string this[string field]
        {
            get
            {
                switch (field)
                {
                    case "MsgType": return MsgType ?? "";
                    case "Context": return Context ?? "";
                    case "Msg": return Msg ?? "";
                    case "Timestamp": return Timestamp.ToString();
                    case "ObjectContext": return ObjectContext ?? "";
                    default: return "";
                }
            }
        }
    }

    public class UniversalLogMsgEventArgs : EventArgs
    {
        public UniversalLogMessage Message { get; private set; }

        public UniversalLogMsgEventArgs(UniversalLogMessage message)
        {
            Message = message;
        }
    }

    public interface IUniversalLogTarget
    {
        void Init(string uri, bool allowExclusive, bool readOnly);
        event EventHandler<UniversalLogMsgEventArgs> MessageLogged;
    }

    public interface IUniversalLogReadable
    {
        /// <summary>
        /// count messages from start on; a count of -1 gives all of them.
        /// </summary>
        UniversalLogMessage[] GetMessages(int start, int count);
        Uri GetResource();
    }

    /// <summary>
    /// A .ulog file. It is opened for writing at the first message written to it; while it is,
    /// others may only read it when allowExclusive is set.
    /// </summary>
    public class UniversalLogFile : IUniversalLogTarget, IUniversalLogReadable
    {
        private string _path;
        private bool _allowExclusive;
        private bool _readOnly;
        private StreamWriter _writer;

        public event EventHandler<UniversalLogMsgEventArgs> MessageLogged;

        public void Init(string uri, bool allowExclusive, bool readOnly)
        {
            _path = Path.GetFullPath(uri);
            _allowExclusive = allowExclusive;
            _readOnly = readOnly;
        }

        public Uri GetResource()
        {
            return new Uri(_path);
        }

        public UniversalLogMessage[] GetMessages(int start, int count)
        {
            List<UniversalLogMessage> messages = new List<UniversalLogMessage>();
            using (StreamReader reader = new StreamReader(new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length > 0)
                    {
                        messages.Add(JsonSerializer.Deserialize<UniversalLogMessage>(line));
                    }
                }
            }
            start = Math.Min(start, messages.Count);
            count = (count < 0) ? messages.Count - start : Math.Min(count, messages.Count - start);
            return messages.GetRange(start, count).ToArray();
        }

        /// <summary>
        /// Appends the message and flushes it, so that the file is complete after every message.
        /// </summary>
        public void Write(UniversalLogMessage msg)
        {
            if (_readOnly)
            {
                throw new InvalidOperationException(_path + " is open read-only");
            }
            if (_writer == null)
            {
                FileShare share = _allowExclusive ? FileShare.Read : FileShare.ReadWrite;
                _writer = new StreamWriter(new FileStream(_path, FileMode.Append, FileAccess.Write, share)) { AutoFlush = true };
            }
            _writer.WriteLine(JsonSerializer.Serialize(msg));

            EventHandler<UniversalLogMsgEventArgs> messageLogged = MessageLogged;
            if (messageLogged != null)
            {
                messageLogged(this, new UniversalLogMsgEventArgs(msg));
            }
        }

        public void Close()
        {
            if (_writer != null)
            {
                _writer.Close();
                _writer = null;
            }
        }
    }
}
