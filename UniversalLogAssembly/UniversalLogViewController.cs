/*
 * Loads universal log targets into a shared message collection that the view model shows as a
 * filtered, sorted view, and mails the loaded logs on request. Load resets all state, records the
 * URIs in a persistent history file, then opens one target per URI and copies its messages into
 * messageData. Each message added to that collection passes through OnMessageAdded, which grows
 * the value lists under the filter menu. SendMail later walks the kept targets and the loaded
 * messages to build the mail body and attachments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Data;
using RSG.Base.ConfigParser;
using RSG.Base.Logging.Universal;
using RSG.Base.Windows;
using UniversalLogAssembly.Util;

namespace UniversalLogAssembly
{
    /// <summary>
    /// T must be both readable and a log target with a parameterless constructor, because Load
    /// creates targets with new T() and then reads from and subscribes to them.
    /// </summary>
    class UniversalLogViewController<T> where T : IUniversalLogReadable, IUniversalLogTarget, new()
    {

        /// <summary>
        /// Address history in file order, oldest first; it is recreated at the start of each Load,
        /// which AddToHistory needs because it appends to it.
        /// </summary>
        List<string> history;
        
        /// <summary>
        /// Replaced with a new collection on each Load, so the view model only sees the current one
        /// through the view rebuilt from it.
        /// </summary>
        public RSG.Base.Collections.ObservableCollection<RSG.Base.Logging.Universal.UniversalLogMessage> messageData = new RSG.Base.Collections.ObservableCollection<UniversalLogMessage>();
        /// <summary>
        /// Targets opened by the last Load, kept so SendMail can collect their resources.
        /// </summary>
        List<T> _ulogTargets = new List<T>();
        UniversalLogViewModel _viewModel;


        /// <summary>
        /// The view is set before any load so the view model gets a non-null MessageCollection even
        /// when uris is null and nothing is loaded.
        /// </summary>
        public UniversalLogViewController(UniversalLogViewModel viewModel, string[] uris = null)
        {
            _viewModel = viewModel;
            _viewModel.MessageCollection = CollectionViewSource.GetDefaultView(messageData);

            if (null != uris)
            {
                Load(uris);
            }
            
        }

        /// <summary>
        /// Load log from one or more targets
        /// </summary>
        /// <param name="uris"></param>
        public void Load(string[] uris)
        {
            if (null == uris) { return; };
            history = new List<string>();
            messageData = new RSG.Base.Collections.ObservableCollection<UniversalLogMessage>();
            // Hooked before any messages are read so every message copied in below also updates
            // the filter menu values.
            messageData.CollectionChanging += OnMessageAdded;
            
            _ulogTargets = new List<T>();
            // The view model needs a view over the new collection; its previous view still points
            // at the discarded one.
            _viewModel.MessageCollection = CollectionViewSource.GetDefaultView(messageData);
            
            // Several URIs are stored as one history entry; for example, a and b become "a,b".
            AddToHistory(String.Join(",",uris));
            
            foreach (string uri in uris)
            {
                // A failure in Init or while reading lands in the catch below and the loop moves
                // on to the next URI; the failed target is neither subscribed nor kept.
                try
                {
                    T ulogTarget = new T();
                    bool allowExclusive = true;
                    bool readOnly = false;
                    ulogTarget.Init(uri, allowExclusive, readOnly);
                    GetTargetMessages(ulogTarget);
                    // Subscribed only after the existing messages have been copied, and before the
                    // target is stored.
                    ulogTarget.MessageLogged += this.TargetChangedHandler;
                    _ulogTargets.Add(ulogTarget);
                }
                catch (Exception e)
                {
                    ExceptionStackTraceDlg dlg = new ExceptionStackTraceDlg(e, "Example Studio Tools", "*tools@studio.example");
                    dlg.ShowDialog();
                }
            }
        }
        /// <summary>
        /// New message arriving into one of the targets
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void TargetChangedHandler(Object sender, UniversalLogMsgEventArgs e)
        {
            Console.WriteLine("UniversalLog TargetChangedHandler()");
        }


        private void OnMessageAdded(object sender, RSG.Base.Collections.NotifyCollectionChangingEventArgs args)
        {
            if (args.Action != RSG.Base.Collections.NotifyCollectionChangingAction.Add)
            {
                return;
            }

            List<object> newObjs = args.ChangedItems;
            foreach (UniversalLogMessage msg in newObjs)
            {
                // Looks up the top-level menu stored under the "Filters" key by the view model's
                // InitMenu and visits its children.
                foreach (KeyValuePair<String, IUniversalLogViewMenuItem> item in _viewModel.MenuItems["Filters"].Children)
                {
                    ULogFilter filterMenu = item.Value as ULogFilter;
                    // Only filters with AddToChildren collect values; the view model turns this
                    // off for the message filter.
                    if (null != filterMenu && filterMenu.AddToChildren == true)
                    {
                        RSG.Base.Collections.ObservableDictionary<String, IUniversalLogViewMenuItem> children = filterMenu.Children;
                        // The filter's Name is used as the message field key. For example, three
                        // messages with MsgType Error, Warning, Error leave the type filter with
                        // two children, Error and Warning, because the ContainsKey check skips
                        // repeats.
                        string messageString = msg[filterMenu.Name];
                        if (!(children.ContainsKey(messageString)))
                        {
                            children.Add(messageString, new ULogFilterString(messageString));    
                        }
                    }


                }


            }



        }

        /// <summary>
        /// iterate through either message list or log files and update message filtering
        /// </summary>
        public void UpdateMessageFilter()
        {
        }

        /// <summary>
        /// Get all messages in target and insert to messageData
        /// </summary>
        /// <param name="target"></param>
        void GetTargetMessages(IUniversalLogReadable target)
        {
            // Messages are added one at a time so that each raises CollectionChanging and reaches
            // OnMessageAdded.
            UniversalLogMessage[] messages = target.GetMessages(0, -1);
            foreach (UniversalLogMessage msg in messages)
            {
                messageData.Add(msg);
            }


        }

        void ReadInitialisationData()
        {
        }

        /// <summary>
        /// Merges path into the history file, moving it to the end if it is already present, writes
        /// the list back and passes it to the view model newest first.
        /// </summary>
        void AddToHistory(string path)
        {
            
            string HistoryFile = UniversalLogAssembly.Properties.UserSettings.Default.historyFile;
            string expandedPath = System.Environment.ExpandEnvironmentVariables(HistoryFile);

            // OpenOrCreate lets a first run start from an empty file; the same stream is used for
            // reading and then writing.
            FileStream historyStream = File.Open(expandedPath, FileMode.OpenOrCreate);

            StreamReader reader = new StreamReader(historyStream,true);
            string data = reader.ReadToEnd();
            // The split is on carriage return only, so later lines keep a leading newline that is
            // stripped below. Example: content "a\r\nb\r\n" with path "a" splits into "a", "\nb",
            // "\n"; "a" is dropped as equal to path, "b" is kept and "\n" is skipped, giving
            // history b, a.
            string[] lines = data.Split('\r');

            foreach (string item in lines)
            {
                string history_item = item;
                if (!("\n" == item || "" == item || "\r" == item))
                {
                    history_item = history_item.Trim();
                    history_item = history_item.Replace("\r", "");
                    history_item = history_item.Replace("\n", "");
                    if (history_item != path)
                    {
                        history.Add(history_item);    
                    }
                     
                }
            }

            history.Add(path);
            StreamWriter writer = new StreamWriter(historyStream);
            // ReadToEnd left the position at the end, so the stream is rewound before writing.
            historyStream.Seek(0, SeekOrigin.Begin);
            foreach (string item in history)
            {
                writer.WriteLine(item);
            }
            // Closing the writer flushes it and also closes the underlying file stream.
            writer.Close();
                 
            if (history.Count > 0)
            {
                // Reversed so the newest entry comes first; in the example above the view model
                // receives a, b.
                history.Reverse();
                _viewModel.SetAddressItems(history);
            }
        }

        /// <summary>
        /// Email log to list of email addresses
        /// </summary>
        public void SendMail()
        {
            // Recipients come from the config's log mail address list.
            ConfigGameView gv = new ConfigGameView();
            string[] toAdressList = gv.ConfigCoreView.GetLogMailAddresses();
            List<string> attachedFilenames = new List<string>();
            string messageBody = "See attachment\n\n\n";
            messageBody += "Non-file resources:\n";

            string subject = "Universal Log Report from " + Environment.UserName;

            // build list of files to add to attachment section of email
            foreach (T target in _ulogTargets)
            {
                Uri resource = target.GetResource();
                if (null != resource) {
                    // A local file becomes an attachment; any other resource is listed as a line
                    // in the body.
                    if (resource.IsFile) {
                        attachedFilenames.Add(resource.LocalPath);
                    }
                    else {
                        messageBody += "\t" + resource.ToString() + "\n";
                    }
                }

               
            }

            // add any local files in the error message to the attachment section of the email too
            foreach (UniversalLogMessage msg in messageData)
            {
                // Each message text is also tried as a file path; texts of 260 characters or more
                // are skipped without trying.
                string resource = msg.Msg.ToString();
                if (resource.Length < 260) // windows maxpath limit
                {
                    // Any exception while resolving or checking the path, such as one from text
                    // that is not a valid path, is swallowed and that message is skipped.
                    try
                    {
                        // a relative path in the message cannot reasonably be resolved later,
                        // so convert it to an absolute path before attempting to send it.
                        resource = Path.GetFullPath(resource);

                        // if local file and its not already present as a log file UL is monitoring then add it
                        cPredClass.compareString = resource;
                        // Find reads the static compareString set just above, so the assignment
                        // must stay directly before the call. The match is an exact,
                        // case-sensitive string comparison.
                        if (File.Exists(resource) && (attachedFilenames.Find(cPredClass.PredFunc) == null))
                        {
                            attachedFilenames.Add(resource);
                        }
                    }
                    catch(Exception)
                    { }
                }
            }

            // SendEmail handles its own errors, so a send failure is shown in a dialog instead of
            // being thrown here.
            Email.SendEmail(toAdressList, subject, messageBody, attachedFilenames.ToArray());
        }

        /// <summary>
        /// Keeps the comparison value in a static field because List.Find takes a one-argument
        /// predicate. The field is shared by all controllers with the same T.
        /// </summary>
        internal class cPredClass
        {
            public static string compareString = "";

            public static bool PredFunc(string s)
            {
                return s == compareString;
            }
        }
    }
}
