/*
 * Builds a tree of log filters that also act as menu entries. Apply on a filter fails while it is
 * deselected. Otherwise it passes its input, optionally narrowed by GetFilteredObject, to each
 * child and combines their answers by Mode. Message filters pull one named field out of a log
 * message, and string filters test that field against a name or a typed regular expression. Each
 * filter's checked state is kept in the user settings as a comma-separated list of unchecked
 * names: the constructor reads it, and OnPropertyChanged rewrites and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using RSG.Base.Logging.Universal;
using RSG.Base.Editor;
using RSG.Base.Collections;
using System.Text.RegularExpressions;

namespace UniversalLogAssembly
{
    public class ULogFilter : ViewModelBase, IUniversalLogViewMenuItem, IULogFilterItem
    {
        #region Public Enums
        /// <summary>
        /// FirstFailed stops at the first failing child, so all children must pass; FirstSucceeded
        /// stops at the first passing child, so any one may pass.
        /// </summary>
        public enum eChildFiltermode
        {
            eFilterFirstFailed,
            eFilterFirstSucceeded
        };
        #endregion Public Enums

        #region Private Instance Variables
        private string _name = null;
        /// <summary>
        /// Keyed by display name; IterateChildren casts each value to IULogFilterItem and calls
        /// Apply on it.
        /// </summary>
        private ObservableDictionary<string, IUniversalLogViewMenuItem> _children = null;
        private eChildFiltermode _mode;
        private bool _addToChildren;
        SolidColorBrush _colour;
        #endregion // Private Instance Variables

        #region Properties
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public ObservableDictionary<string, IUniversalLogViewMenuItem> Children
        {
            get { return _children; }
            set { _children = value; }
        }

        public eChildFiltermode Mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        public bool AddToChildren
        {
            get { return _addToChildren; }
            set { _addToChildren = value; }
        }

        public virtual bool IsCheckable
        {
            get { return true; }
        }

        public SolidColorBrush BGColor
        {
            get
            {
                return _colour;
            }

            set
            {
                _colour = value;
            }
        }
        #endregion // Properties

        #region Public Functions
        public bool IsActive()
        {
            if (!(IsSelected))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Base filters hand their input to their children unchanged; subclasses override this to
        /// narrow it first.
        /// </summary>
        public virtual object GetFilteredObject(object input)
        {
            return input;
        }

        /// <summary>
        /// Example with child A passing and child B failing: in FirstFailed mode the loop returns
        /// false at B, and in FirstSucceeded mode it returns true at A. With no children the result
        /// is true for FirstFailed and false for FirstSucceeded.
        /// </summary>
        public bool IterateChildren(object inFilter)
        {
            object filter = GetFilteredObject(inFilter);

            foreach (KeyValuePair<string, IUniversalLogViewMenuItem> child in Children)
            {
                IULogFilterItem filterItem = child.Value as IULogFilterItem;

                if (!(filterItem.Apply(filter)) && (Mode == eChildFiltermode.eFilterFirstFailed))
                {
                    return false;
                }

                if (filterItem.Apply(filter) && Mode == eChildFiltermode.eFilterFirstSucceeded)
                {
                    return true;
                }
            }

            // Reached only when no child ended the loop: every child passed in FirstFailed mode,
            // or none passed in FirstSucceeded mode.
            if (Mode == eChildFiltermode.eFilterFirstFailed)
            {
                return true;
            }

            return false;
        }
        #endregion

        #region IULogFilterItem Interface
        /// <summary>
        /// A deselected filter rejects every input, whatever its children would say.
        /// </summary>
        public virtual bool Apply(object filterObject)
        {
            if (!(IsActive()))
            {
                return false;
            }

            return IterateChildren(filterObject);
        }
        #endregion

        #region Overrides to ViewModelBase

        /// <summary>
        /// Keeps the saved unchecked list in step with the menu. Example: with the stored value
        /// "debug,message", deselecting a filter named warning stores "debug,message,warning", and
        /// selecting debug again then stores "message,warning".
        /// </summary>
        public override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName == "IsSelected")
            {

                String uncheckedList = UniversalLogAssembly.Properties.UserSettings.Default.unCheckedFilterItems;

                // An empty setting splits into one empty entry, so the first name added to it is
                // joined behind a leading comma.
                List<String> splitUncheckedList = new List<String>(uncheckedList.Split(','));
                if (IsSelected)
                {
                    //If it exists- remove it from the list.
                    while (splitUncheckedList.Contains(this._name))
                    {
                        // Removes every copy, since the stored list can hold the same name more
                        // than once.
                        splitUncheckedList.Remove(this._name);
                    }
                }
                else if (!IsSelected && !splitUncheckedList.Contains(this._name))
                {
                    //Add to list.
                    splitUncheckedList.Add(this._name);
                }

                UniversalLogAssembly.Properties.UserSettings.Default.unCheckedFilterItems = String.Join(",", splitUncheckedList.ToArray());
                // Saves at once, so each check or uncheck persists the user-scoped setting.
                UniversalLogAssembly.Properties.UserSettings.Default.Save();
            }
        }
        #endregion // Overrides

        #region Constructor(s)
        /// <summary>
        /// Chains to the parameterless constructor first, so the colour and Children exist before
        /// the stored state is read. A name found in unCheckedFilterItems starts deselected; with
        /// the default "debug,message", filters named debug and message start unchecked.
        /// </summary>
        public ULogFilter(string name) : this()
        {
            Name = name;

            String uncheckedList = UniversalLogAssembly.Properties.UserSettings.Default.unCheckedFilterItems;

            List<String> splitUncheckedList = new List<String>(uncheckedList.Split(','));
            if (splitUncheckedList.Contains(this._name))
            {
                IsSelected = false;
            }
            else
            {
                IsSelected = true;
            }
        }

        public ULogFilter()
        {
            BGColor = new SolidColorBrush(System.Windows.Media.Colors.BlueViolet);
            _children = new ObservableDictionary<string, IUniversalLogViewMenuItem>();
            AddToChildren = true;
        }
        #endregion // Constructor(s)
    }

    /// <summary>
    /// Works on a UniversalLogMessage: its children see only the value of the field whose key is
    /// this filter's Name.
    /// </summary>
    public class ULogFilterMsg : ULogFilter, IULogFilterItem
    {
        public override object GetFilteredObject(object input)
        {
            UniversalLogMessage msg = input as UniversalLogMessage;

            // Looks the field up by this filter's Name; a filter named X passes msg["X"] on to its
            // children.
            return msg[Name];
        }

        public override bool Apply(object filterObject)
        {
            if (!(IsActive()))
            {
                return false;
            }

            return IterateChildren(filterObject);
        }

        public ULogFilterMsg(string name)
            : base(name)
        {
            
        }
    }

    /// <summary>
    /// Leaf filter that matches when the value it receives equals its Name.
    /// </summary>
    public class ULogFilterString : ULogFilter, IULogFilterItem
    {
        public override bool Apply(object filterItem)
        {
            string filterString = filterItem as string;

            if (!(IsActive()))
            {
                return false;
            }

            // Exact, case-sensitive comparison. A non-string input becomes null and fails unless
            // Name is null too.
            if (filterString != Name)
            {
                return false;
            }

            return true;
        }

        public override bool IsCheckable
        {
            get { return true; }
        }

        public ULogFilterString(string name) : base(name)
        {
        }
    }

    /// <summary>
    /// Leaf filter driven by text typed into the menu. Pattern is compiled into a regular
    /// expression and tested against the field value.
    /// </summary>
    public class ULogFilterStringMatch : ULogFilterString
    {
        #region Private Variables
        String _textBoxText = "";
        bool _caseSensitive;
        /// <summary>
        /// Starts as a pattern that matches any string, so the filter accepts everything until a
        /// Pattern is set.
        /// </summary>
        Regex _evalRegex = new Regex("(.*)");
        #endregion

        #region Private Functions
        /// <summary>
        /// Runs whenever Pattern or CaseSensitive changes. The field is nulled first, so a pattern
        /// that fails to compile leaves it null and Apply rejects every input until the text is
        /// valid again. For example, "foo(" throws ArgumentException and the filter matches
        /// nothing.
        /// </summary>
        private void RebuildRegex()
        {
            _evalRegex = null;

            try
            {
                RegexOptions opts = RegexOptions.None;
                if (!_caseSensitive)
                {
                    opts |= RegexOptions.IgnoreCase;
                }

                string evalRegexString = this._textBoxText;

                // A single trailing backslash gets a second one, so "foo\" or "\" becomes "foo\\"
                // or "\\" and still compiles while the user is still typing. A trailing backslash
                // that is already doubled is left as it is.
                if (_textBoxText.Length > 0 &&
                    _textBoxText[_textBoxText.Length - 1] == '\\' &&
                    (_textBoxText.Length == 1 || _textBoxText[_textBoxText.Length - 2] != '\\'))
                {
                    evalRegexString += "\\";
                }

                // Wraps the text in one group: err becomes "(err)".
                _evalRegex = new Regex("(" + evalRegexString + ")", opts);
            }
            catch (ArgumentException)
            {
                return;
            }
        }
        #endregion
        #region Properties
        /// <summary>
        /// Returns false, so the menu click handler never toggles a check mark on the text-box
        /// entry.
        /// </summary>
        public override bool IsCheckable
        {
            get { return false; }
        }

        public bool CaseSensitive
        {
            get
            {
                return this._caseSensitive;
            }

            set
            {
                this._caseSensitive = value;
                RebuildRegex();
            }
        }

        public string Pattern
        {
            get
            { 
                return this._textBoxText; 
            }

            set
            {
                this._textBoxText = value;
                RebuildRegex();
            }
        }
        #endregion // Properties

        #region Public Functions
        /// <summary>
        /// Does not consult IsActive. An empty Pattern accepts every input. Otherwise Match
        /// searches anywhere in the string, so the pattern err with case-insensitive matching
        /// accepts "Build ERROR".
        /// </summary>
        public override bool Apply(object filterItem)
        {
            string filterString = filterItem as string;

            if (_textBoxText == "")
            {
                return (true);
            }

            if (_evalRegex == null)
            {
                return false;
            }

            Match match = _evalRegex.Match(filterString);

            return match.Success;
        }
        #endregion
        #region Constructor(s)
        public ULogFilterStringMatch(string name)
            : base(name)
        {
            
        }
        #endregion // Constructor(s)
    }

    /// <summary>
    /// Serves as a DataGrid column header; the view sorts by DataName when the header is clicked.
    /// </summary>
    public class UniversalLogMessageColumn : System.Windows.PropertyMetadata
    {
        private string _title;
        private string _dataName;
        private bool _isVisible;

        public string Title
        {
            get { return _title;  }
            set { _title = value; }
        }

        public string DataName
        {
            get { return _dataName;  }
            set { _dataName = value; }
        }

        public bool IsVisible
        {
            get { return _isVisible;  }
            set { _isVisible = value; }
        }
    }
}
