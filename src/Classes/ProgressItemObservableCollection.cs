/*
 * Turns a change to the IndexPriority property of any contained progress item into a single
 * collection-level IndexPriorityChanged event. One shared handler is attached to each item that
 * arrives through an add or replace. It is detached when the item leaves through a remove, replace
 * or clear, and the finalizer detaches whatever remains.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using VideoConverter.Interfaces;

namespace VideoConverter.Classes
{
    public class ProgressItemObservableCollection : ObservableCollection<IProgressBaseItem>
    {
        /// <summary>
        /// Created once so every += and -= uses the same delegate instance, which lets
        /// unsubscription match the earlier subscription.
        /// </summary>
        private PropertyChangedEventHandler m_PropertyChangedCallback;
        public event EventHandler IndexPriorityChanged;

        public ProgressItemObservableCollection()
        {
            m_PropertyChangedCallback = new PropertyChangedEventHandler(progressItem_PropertyChanged);
        }

        ~ProgressItemObservableCollection()
        {
            // Remove all callbacks
            if (m_PropertyChangedCallback != null)
            {
                foreach (IProgressBaseItem item in this)
                {
                    item.PropertyChanged -= m_PropertyChangedCallback;
                }
            }

            m_PropertyChangedCallback = null;
        }

        /// <summary>
        /// Unsubscribes before base.ClearItems because the Reset notification raised by clearing
        /// carries no old items for OnCollectionChanged to unsubscribe.
        /// </summary>
        protected override void ClearItems()
        {
            // Remove all callbacks
            if (m_PropertyChangedCallback != null)
            {
                foreach (IProgressBaseItem item in this)
                {
                    item.PropertyChanged -= m_PropertyChangedCallback;
                }
            }

            base.ClearItems();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);

            // The callback is null only after the finalizer clears it, and then handler rewiring
            // is skipped.
            if (m_PropertyChangedCallback == null)
            {
                return;
            }

            // Remove callback registrations for old items
            if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (IProgressBaseItem oldItem in e.OldItems)
                {
                    oldItem.PropertyChanged -= m_PropertyChangedCallback;
                }
            }

            // Register callback for new items
            if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (IProgressBaseItem newItem in e.NewItems)
                {
                    newItem.PropertyChanged += m_PropertyChangedCallback;
                }
            }
        }

        private void progressItem_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // Other property names are ignored, and listeners get this collection as sender, not
            // the item that changed.
            if (e.PropertyName == "IndexPriority" && IndexPriorityChanged != null)
            {
                IndexPriorityChanged(this, new EventArgs());
            }
        }
    }
}
