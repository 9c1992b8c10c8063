using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Data;
using RSG.Base.Collections;
using RSG.Base.Editor;
namespace UniversalLogAssembly
{
    public class UniversalLogViewModel : ViewModelBase
    {
        UniversalLogViewController<RSG.Base.Logging.Universal.UniversalLogFile> _controller;
        private ObservableDictionary<String, ULogFilter> _menuItems;
        private ICollectionView _messageCollection;
        private List<String> _addressList { get; set; }
        private RSG.Base.Collections.ObservableCollection<UniversalLogMessageColumn> _gridColumns;

        public ObservableDictionary<String, ULogFilter> MenuItems
        {
            get { return _menuItems; }
        }

    
        /// <summary>
        /// collectionview is bound to the gridview items source.  
        /// Changed fires a UI update event
        /// </summary>
        public ICollectionView MessageCollection
        {
            get
            {
                return _messageCollection;
            }
            set
            {
                _messageCollection = value;
                this.NotifyPropertyChanged("MessageCollection");
            }
        }

        public List<string> AddressList
        {
            get
            {
                return _addressList;
            }
        }

        public string SelectedAddress
        {
            get
            {
                // Always the first address, in step with SelectedAddressIndex returning 0; an
                // empty list makes this throw.
                return _addressList[0];
            }
        }

        public int SelectedAddressIndex
        {
            get
            {
                return 0;
            }
        }

        public RSG.Base.Collections.ObservableCollection<UniversalLogMessageColumn> GridColumns
        {
            get
            {
                return _gridColumns;
            }
            set
            {
                _gridColumns = value;
                this.NotifyPropertyChanged("GridColumns");
            }
        }


        public UniversalLogViewModel(string[] uris)
        {
            _addressList = new List<string>();
            _gridColumns = new RSG.Base.Collections.ObservableCollection<UniversalLogMessageColumn>();

            // Columns are added in display order; each DataName names the message property bound
            // to the column, and the same names are passed to the filters in InitMenu.
            _gridColumns.Add(new UniversalLogMessageColumn() { Title = "Type", DataName = "MsgType", IsVisible=true });
            _gridColumns.Add(new UniversalLogMessageColumn() { Title = "Context", DataName = "Context", IsVisible = false });
            _gridColumns.Add(new UniversalLogMessageColumn() { Title = "Message", DataName = "Msg", IsVisible = true });
            _gridColumns.Add(new UniversalLogMessageColumn() { Title = "TimeStamp", DataName = "Timestamp", IsVisible = false });
            _gridColumns.Add(new UniversalLogMessageColumn() { Title = "ObjectContext", DataName = "ObjectContext",IsVisible=false });

            _menuItems = new ObservableDictionary<String, ULogFilter>();

            // The menu must exist before the filter is installed, because Refresh runs the filter
            // over MenuItems.
            InitMenu();
         
            _controller = new UniversalLogViewController<RSG.Base.Logging.Universal.UniversalLogFile>(this, uris);

            // This dereferences MessageCollection, so it must have been assigned through the
            // setter by this point.
            UpdateCollectionViewFunctions();

        }

        /// <summary>
        /// Adds a filter and a sorting to the collection view based on menu items selected
        /// </summary>
        public void UpdateCollectionViewFunctions()
        {
            // A message is shown only if every top-level filter accepts it; the loop stops at the
            // first rejection, and an empty MenuItems shows everything.
            _messageCollection.Filter = item =>
            {
                bool showMessage = true;
                foreach (KeyValuePair<string, ULogFilter> filter in this.MenuItems)
                {
                    bool show = filter.Value.Apply(item);
                    if (!show)
                    {
                        showMessage = false;
                        break;
                    }
                }
                return showMessage;

            };

            // Newest messages first by default.
            _messageCollection.SortDescriptions.Add(new SortDescription("Timestamp", ListSortDirection.Descending));
            _messageCollection.Refresh();
        }


        /// <summary>
        /// If Message bindings didn't change by would like to provoke an update to the GridView after some action
        /// </summary>
        public void UpdateMessageGridBinding()
        {
            _messageCollection.Refresh();
                   
        }

        /// <summary>
        /// Constructs top menu
        /// </summary>
        void InitMenu()
        {
            // Clearing lets LoadNewItems rebuild the filters from scratch, dropping earlier
            // selections.
            _menuItems.Clear();
            
            ULogFilter filterMenu = new ULogFilter("Filter");
            // Keys are display names; constructor arguments match the column DataName values.
            filterMenu.Children.Add("Type", new ULogFilterMsg("MsgType") { Mode = ULogFilter.eChildFiltermode.eFilterFirstSucceeded });
            filterMenu.Children.Add("Context", new ULogFilterMsg("Context") { Mode = ULogFilter.eChildFiltermode.eFilterFirstSucceeded });
            ULogFilterMsg messageFilterMenu = new ULogFilterMsg("Msg") { Mode = ULogFilter.eChildFiltermode.eFilterFirstSucceeded, AddToChildren=false };
            filterMenu.Children.Add("Message", messageFilterMenu);
            messageFilterMenu.Children.Add("MsgMatch", new ULogFilterStringMatch("Msg") { Mode = ULogFilter.eChildFiltermode.eFilterFirstSucceeded});

            _menuItems.Add("Filters",filterMenu);
        }

        /// <summary>
        /// Load a new set of targets
        /// </summary>
        /// <param name="uris"></param>
        public void LoadNewItems(string[] uris)
        {
            // Filters are reset before loading so the new data is filtered through a fresh menu.
            InitMenu();
            _controller.Load(uris);
            UpdateCollectionViewFunctions();
        }

        /// <summary>
        /// Set the list of addresses in TargetAdress dropdown
        /// </summary>
        public void SetAddressItems(List<string> items)
        {
            _addressList.Clear();
            // The same list instance is refilled, so the notification is what tells bindings to
            // reread it.
            _addressList.AddRange(items.ToArray());
            this.NotifyPropertyChanged("AddressList");
        }

        void UpdateFilters(object sender, FilterEventArgs e)
        {
           
        }

        /// <summary>
        /// Sort by the indicated column
        /// </summary>
        /// <param name="columnHeader"></param>
        public void SortMessageGridByName(string columnHeader)
        {
            // First check if there is an existing sort
            SortDescription currentSortDescription = _messageCollection.SortDescriptions.SingleOrDefault(x => x.PropertyName == columnHeader);

            // Check if current sort descriptions = ascending and, if so, switch to descending.
            ListSortDirection newSortDirection = ListSortDirection.Descending;
            // With no existing sort, SingleOrDefault yields a default SortDescription whose index
            // is -1, so the column starts Descending. Only the primary sort (index 0) flips
            // direction; a secondary sort is promoted as Descending.
            int sortDescriptionIndex = _messageCollection.SortDescriptions.IndexOf(currentSortDescription);
            if (sortDescriptionIndex == 0)
            {
                newSortDirection = (currentSortDescription.Direction == ListSortDirection.Ascending) ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }

            // Remove any usages of current sort description and add ours.
            _messageCollection.SortDescriptions.Remove(currentSortDescription);
            // Inserting at 0 makes this the primary sort and demotes the rest; e.g. sorting by Msg
            // while Timestamp is primary gives Msg first, then Timestamp.
            _messageCollection.SortDescriptions.Insert(0, new SortDescription(columnHeader, newSortDirection));
        }

        /// <summary>
        /// didn't know where else to put this.. temporarily here, equally needed for standard tools crash dlg
        /// </summary>
        public void SendMail()
        {
            _controller.SendMail();
        }

    }
}
