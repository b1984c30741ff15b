/*
 * Batches range edits of an ObservableCollection into one notification. Change sets Suppress,
 * applies Add or Remove to each item, then clears the flag and raises Count, Item[] and a single
 * Reset. The two overrides drop every notification while Suppress is set, including those that the
 * base Add and Remove raise per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Selveza.Helper
{
    /// <summary>
    /// An ObservableCollection whose range changes raise one notification instead of one per item.
    /// </summary>
    public class OptimizedObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// This is set only inside Change, and while it is true both notification overrides discard
        /// every event.
        /// </summary>
        private bool Suppress;

        public OptimizedObservableCollection()
        {
        }

        public OptimizedObservableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        public void AddRange(IEnumerable<T> items, NotifyCollectionChangedAction action)
        {
            Change(items, Add);
        }

        /// <summary>
        /// The items are copied first, so a lazy query over this collection is read before any removal.
        /// </summary>
        public void RemoveRange(IEnumerable<T> items, NotifyCollectionChangedAction action)
        {
            Change(items.ToList(), x => Remove(x));
        }

        /// <summary>
        /// Adding three items gives one Reset instead of three Add events, and empty input still
        /// raises the Reset. If a change throws, finally clears Suppress but the exception skips
        /// the notifications below.
        /// </summary>
        private void Change(IEnumerable<T> items, System.Action<T> change)
        {
            Suppress = true;
            try
            {
                foreach (var item in items)
                {
                    change(item);
                }
            }
            finally
            {
                Suppress = false;
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            // Reset makes listeners reread the whole list, since one event cannot describe items
            // added or removed at scattered positions.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!Suppress)
            {
                base.OnCollectionChanged(e);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!Suppress)
            {
                base.OnPropertyChanged(e);
            }
        }
    }
}
