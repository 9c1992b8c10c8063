/*
 * Hosts the log viewer control and routes its UI events. Init builds a UniversalLogViewModel from
 * a list of log URIs and makes it the DataContext. The handlers that load, sort, mail or re-filter
 * all call into that model, so Init must run first, either through the URI constructor or through
 * the Files setter. Menu handlers keep filter submenus open while hovered, toggle checkable
 * filters and then ask the model to re-evaluate the message grid. Grid selections are republished
 * as ULogSelectionChanged, and OpenDialog wraps a new control in a modal window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RSG.Base.Editor;
using RSG.Base.Collections;
using RSG.Base.Logging.Universal;
using System.Windows.Interop;
using System.IO.Ports;

using RSG.Base.Windows.Helpers;
using System.Windows.Input;

namespace UniversalLogAssembly
{
    /// <summary>
    /// Interaction logic for UniversalLogView.xaml
    /// </summary>    
    public partial class UniversalLogView : System.Windows.Controls.UserControl
    {
        #region Public structs
        /// <summary>
        /// Signature for UniversalLogErrorRaised; the args carry only the error text.
        /// </summary>
        public delegate void UniversalLogErrorHandler(object sender, ErrorMsgEventArgs args);
        public class ErrorMsgEventArgs : EventArgs
        {
            private string _errorMessage;
            public string ErrorMessage
            {
                get { return _errorMessage; }
                set { _errorMessage = value; }
            }

            public ErrorMsgEventArgs(string msg)
            {
                _errorMessage = msg;
            }
        }

        public delegate void ULogSelectionChangedHandler(object sender, ULogSelectionMsgEventArgs args);
        /// <summary>
        /// Carries the messages selected in the grid, in the grid's SelectedItems order.
        /// </summary>
        public class ULogSelectionMsgEventArgs : EventArgs
        {
            private RSG.Base.Logging.Universal.UniversalLogMessage[] _messages;
            public RSG.Base.Logging.Universal.UniversalLogMessage[] Messages
            {
                get { return _messages; }
                set { _messages = value; }
            }
        }

        /// <summary>
        /// Raised only through RaiseError, with the sender that RaiseError was given.
        /// </summary>
        public event UniversalLogErrorHandler UniversalLogErrorRaised;
        #endregion

        #region Events
        public event ULogSelectionChangedHandler ULogSelectionChanged;
        #endregion

        #region Member Variables
        /// <summary>
        /// Null until Init runs; every handler that calls into it assumes it has been set.
        /// </summary>
        private UniversalLogViewModel _viewModel = null;
        /// <summary>
        /// Static, so each OpenDialog call overwrites the previous window reference.
        /// </summary>
        private static Window _mainWindow;
        #endregion // Member Variables

        #region Constructor(s)
        /// <summary>
        /// Builds the XAML tree and the icon resources but no view model; set Files or call Init
        /// before the log is used.
        /// </summary>
        public UniversalLogView()
            : base()
        {
            InitializeComponent();
            InitIcons();
        }

        /// <summary>
        /// Builds the control and loads the given URIs straight away.
        /// </summary>
        public UniversalLogView(string[] uris)
            : this()
        {
            Init(uris);
        }
        #endregion // Constructor(s)

        #region Properties
        /// <summary>
        /// Write-only. It splits a comma-separated list into URIs and rebuilds the view model, so
        /// "a,b" loads a and b. Setting it again replaces the earlier model rather than adding to
        /// it.
        /// </summary>
        public string Files
        {
            set 
            {
                string[] files = value.Split(',');
                Init(files);
            }
        }
        #endregion

        #region Initialisation
        /// <summary>
        /// Registers five system icons as image resources under keys the XAML can refer to. The two
        /// arrays pair up by index, so Warning at index 2 becomes "warningIcon"; they must keep the
        /// same length and order.
        /// </summary>
        private void InitIcons()
        {
            System.Drawing.Icon[] icons = 
            {
                System.Drawing.SystemIcons.Shield,
                System.Drawing.SystemIcons.Information,
                System.Drawing.SystemIcons.Warning,
                System.Drawing.SystemIcons.Error,
                System.Drawing.SystemIcons.Question
            };

            string[] iconNames = { "debugIcon", "messageIcon", "warningIcon", "errorIcon", "helpIcon" };

            for (int index = 0; index < icons.Length; ++index)
            {
                // Converts the Win32 icon handle into a WPF image source at the icon's own size,
                // using an empty rect and the default size options.
                ImageSource source = Imaging.CreateBitmapSourceFromHIcon(
                    icons[index].Handle,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                Resources.Add(iconNames[index], source);
            }
        }
        #endregion // Initialisation

        #region Event Callbacks
        /// <summary>
        /// DataGrid columns are not in the visual tree and do not inherit the grid's DataContext.
        /// The new context is therefore copied onto each column so that column bindings can reach
        /// the view model.
        /// </summary>
        private void messageGrid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            DataGrid dg = sender as DataGrid;
            if (dg != null)
            {
                foreach (DataGridColumn dgc in dg.Columns)
                {
                    dgc.SetValue(DataContextProperty, e.NewValue);
                }
            }
        }

        /// <summary>
        /// Opens a submenu on hover, and the MouseLeave handler closes it, so filter submenus work
        /// without clicks.
        /// </summary>
        private void MenuItem_MouseEnter(object sender, RoutedEventArgs e)
        {
            MenuItem mnuItm = sender as MenuItem;
            if (mnuItm != null)
            {
                mnuItm.IsSubmenuOpen = true;
            }
        }

        private void MenuItem_MouseLeave(object sender, RoutedEventArgs e)
        {
            MenuItem mnuItm = sender as MenuItem;
            if (mnuItm != null)
            {
                mnuItm.IsSubmenuOpen = false;
            }
        }

        /// <summary>
        /// Closes the submenu that holds the element losing focus, found by walking up from the
        /// event's original source to the nearest MenuItem.
        /// </summary>
        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            DependencyObject updateSource = e.OriginalSource as DependencyObject;
            updateSource = updateSource.FindAncestorOrSelf<MenuItem>();

            MenuItem mnuItm = updateSource as MenuItem;
            if (mnuItm != null)
            {
                mnuItm.IsSubmenuOpen = false;
            }
        }

        /// <summary>
        /// Leaves the submenu open when the click landed on this item's header, and closes it when
        /// the click bubbled up from a child item.
        /// </summary>
        private void MainMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mnuItm = sender as MenuItem;
            if (mnuItm != null)
            {
                if ((Mouse.DirectlyOver as DependencyObject).FindAncestorOrSelf<MenuItem>() != mnuItm)
                {
                    mnuItm.IsSubmenuOpen = false;
                }
            }
        }

        /// <summary>
        /// Toggles the clicked filter and refreshes the grid. The original source may be a part
        /// inside the menu item's template, so the handler walks up to the nearest MenuItem first.
        /// </summary>
        private void MenuItem_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            DependencyObject updateSource = e.OriginalSource as DependencyObject;
            updateSource = updateSource.FindAncestorOrSelf<MenuItem>();
            DependencyObject toKickOff = updateSource;

            MenuItem mnuItm = updateSource as MenuItem;
            if (mnuItm != null)
            {
                // Menu items are bound to dictionary entries: the top-level ones to entries of
                // MenuItems, the others to entries of a filter's Children.
                IUniversalLogViewMenuItem item = (mnuItm.DataContext is KeyValuePair<string, ULogFilter>) ?
                    ((KeyValuePair<string, ULogFilter>)mnuItm.DataContext).Value :
                    ((KeyValuePair<string, IUniversalLogViewMenuItem>)mnuItm.DataContext).Value;
                // Non-checkable entries such as ULogFilterStringMatch keep their state. For the
                // others, Handled stops the event from routing further.
                if (item.IsCheckable)
                {
                    mnuItm.IsChecked = !mnuItm.IsChecked;
                    e.Handled = true;
                }
            }

            // Runs on every click, checkable or not, so the grid is re-filtered through the
            // enclosing UniversalLogView.
            toKickOff = toKickOff.FindAncestorOrSelf<UniversalLogView>();
            if (toKickOff != null)
            {
                UniversalLogView viewControl = toKickOff as UniversalLogView;
                viewControl.UpdateMessageGridBinding();
            }
        }

        /// <summary>
        /// Loads the chosen history entry, which holds a comma-separated URI list, so "x,y" loads x
        /// and y. When the selection is cleared, SelectedItem is null and nothing is loaded.
        /// </summary>
        private void addressHistory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            System.Windows.Controls.ComboBox comboBox = sender as System.Windows.Controls.ComboBox;
            if (comboBox != null)
            {
                string selectedItemNames = null;
                if (comboBox.SelectedItem != null)
                {
                    selectedItemNames = comboBox.SelectedItem.ToString();
                    string [] opened = selectedItemNames.Split(',');
                    _viewModel.LoadNewItems(opened);
                }
            }
        }

        /// <summary>
        /// Return loads whatever is typed in the box, split on commas the same way as a selected
        /// history entry.
        /// </summary>
        private void addressHistory_KeyDown(object sender, KeyEventArgs e)
        {
            System.Windows.Controls.ComboBox comboBox = sender as System.Windows.Controls.ComboBox;
            if (e.Key == Key.Return && comboBox != null)
            {
                string[] opened = comboBox.Text.Split(',');
                _viewModel.LoadNewItems(opened);
            }
        }

        /// <summary>
        /// Mailing is left entirely to the view model.
        /// </summary>
        private void emailButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SendMail();
        }

        /// <summary>
        /// Copies the grid selection into an array; an item that is not a UniversalLogMessage
        /// leaves a null slot. The grid, not this control, is passed on as the sender.
        /// </summary>
        private void messageGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            System.Windows.Controls.DataGrid dataGrid = sender as System.Windows.Controls.DataGrid;

            ULogSelectionMsgEventArgs args = new ULogSelectionMsgEventArgs();
            args.Messages = new UniversalLogMessage[dataGrid.SelectedItems.Count];
            for (int i = 0; i < dataGrid.SelectedItems.Count; ++i)
            {
                args.Messages[i] = dataGrid.SelectedItems[i] as UniversalLogMessage;
            }

            // Copies the delegate to a local so it cannot become null between the check and the
            // call.
            ULogSelectionChangedHandler evt = this.ULogSelectionChanged;
            if (evt != null)
            {
                evt(sender, args);
            }
        }

        /// <summary>
        /// Sorts by the field named in the header's UniversalLogMessageColumn; headers of any other
        /// type are ignored.
        /// </summary>
        private void columnHeader_Click(object sender, RoutedEventArgs e)
        {
            DataGridColumnHeader hdr = sender as DataGridColumnHeader;
            if (hdr != null)
            {
                UniversalLogMessageColumn msgCol = hdr.Column.Header as UniversalLogMessageColumn;
                
                if (msgCol != null)
                {
                    _viewModel.SortMessageGridByName(msgCol.DataName);
                }
            }
        }

        /// <summary>
        /// Acts only on the context-menu entry whose header is "_Copy" (the underscore marks the
        /// access key). It copies the text of the TextBlock that the context menu was opened on.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mnuItm = e.OriginalSource as MenuItem;
            if (mnuItm != null && mnuItm.Header.ToString() == "_Copy")
            {
                ContextMenu contextMenu = mnuItm.FindAncestorOrSelf<ContextMenu>();
                if (contextMenu != null)
                {
                    TextBlock textBlock = contextMenu.PlacementTarget as TextBlock;
                    Clipboard.SetText(textBlock.Text);
                }
            }
        }

        /// <summary>
        /// Adapter with a plain EventArgs signature, so other events can trigger a grid
        /// re-evaluation.
        /// </summary>
        private void MessageGridReevaluateHandler(object sender, EventArgs e)
        {
            UpdateMessageGridBinding();
        }
        #endregion // Event Callbacks

        #region UI Event Handling
        /// <summary>
        /// Each call creates a fresh view model and rebinds the DataContext, dropping the previous
        /// model.
        /// </summary>
        public void Init(String[] uris)
        {
            _viewModel = new UniversalLogViewModel(uris);
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// Forwarded to the view model, which owns the filtering; called after each menu click.
        /// </summary>
        public void UpdateMessageGridBinding()
        {
            _viewModel.UpdateMessageGridBinding();
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        public void RaiseError(object sender, string msg)
        {
            if (UniversalLogErrorRaised != null)
            {
                UniversalLogErrorRaised(sender, new ErrorMsgEventArgs(msg));
            }
        }
        #endregion

        #region Dialog
        /// <summary>
        /// Blocks until the window closes. The icon path relies on RS_TOOLSROOT expanding to an
        /// absolute path; if it stays unexpanded, the Uri constructor throws.
        /// </summary>
        public static void OpenDialog(string[] uris)
        {
            _mainWindow = new Window();
            _mainWindow.Title = "Universal Log Viewer";
            string iconPath = "%RS_TOOLSROOT%/dcc/current/max2011/UI/usericons/uLog32.png";
            Uri iconUri = new Uri(Environment.ExpandEnvironmentVariables(iconPath), UriKind.Absolute);
            _mainWindow.Icon = BitmapFrame.Create(iconUri);
            DockPanel dockPanel = new DockPanel();
            UniversalLogView viewControl = new UniversalLogView(uris);

            dockPanel.Children.Add(viewControl);
            _mainWindow.Content = dockPanel;

            _mainWindow.ShowDialog();
        }
        #endregion
    } // UniversalLogView
} // UniversalLogAssembly namespace
