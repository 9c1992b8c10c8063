// Stand-in for the maker's base library (RSG.Base.Collections): observable collections with only
// the members that this project's code calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace RSG.Base.Collections
{
    public enum NotifyCollectionChangingAction
    {
        Add
    }

    public class NotifyCollectionChangingEventArgs : EventArgs
    {
        public NotifyCollectionChangingAction Action { get; private set; }
        public List<object> ChangedItems { get; private set; }

        public NotifyCollectionChangingEventArgs(NotifyCollectionChangingAction action, List<object> changedItems)
        {
            Action = action;
            ChangedItems = changedItems;
        }
    }

    /// <summary>
    /// An observable collection that also raises CollectionChanging before an item is added.
    /// </summary>
    public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {
        public event EventHandler<NotifyCollectionChangingEventArgs> CollectionChanging;

        protected override void InsertItem(int index, T item)
        {
            EventHandler<NotifyCollectionChangingEventArgs> changing = CollectionChanging;
            if (changing != null)
            {
                changing(this, new NotifyCollectionChangingEventArgs(NotifyCollectionChangingAction.Add, new List<object> { item }));
            }
            base.InsertItem(index, item);
        }
    }

    /// <summary>
    /// A dictionary that keeps its entries in the order they were added and tells its observers
    /// when it changes.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged
    {
        private readonly List<KeyValuePair<TKey, TValue>> _entries = new List<KeyValuePair<TKey, TValue>>();
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public TValue this[TKey key]
        {
            get { return _values[key]; }
        }

        public void Add(TKey key, TValue value)
        {
            _values.Add(key, value);
            KeyValuePair<TKey, TValue> entry = new KeyValuePair<TKey, TValue>(key, value);
            _entries.Add(entry);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, entry, _entries.Count - 1));
        }

        public bool ContainsKey(TKey key)
        {
            return _values.ContainsKey(key);
        }

        public void Clear()
        {
            _values.Clear();
            _entries.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            NotifyCollectionChangedEventHandler changed = CollectionChanged;
            if (changed != null)
            {
                changed(this, e);
            }
        }
    }
}
