using System;
using System.Collections.Generic;

namespace Components
{
    /// <summary>
    /// This is extended System.Collections.Generic.Dictionary{TKey, TValue} providing event handling.
    /// </summary>
    /// <typeparam name="TKey">The key type</typeparam>
    /// <typeparam name="TValue">The value type</typeparam>	
    public class LDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        /// <summary>
        /// LDictionary add event handler.
        /// </summary>
        /// <param name="sender">The object pointer</param>
        /// <param name="AddEventArgs">Data for sent add event.</param>		
        public delegate void AddEventHandler(object sender, AddEventArgs AddEventArgs);
        /// <summary>
        /// The event for object added in array
        /// </summary>		
        public event AddEventHandler AddEvent;
        /// <summary>
        /// Delegade event handler for key removed.
        /// </summary>
        /// <param name="sender">The object reference.</param>
        /// <param name="RemoveEventArgs">Data for sent remove event.</param>
        public delegate void RemoveEventHandler(object sender, RemoveEventArgs RemoveEventArgs);
        /// <summary>
        /// The event for key removed.
        /// </summary>		
        public event RemoveEventHandler RemoveEvent;
        /// <summary>
        /// Delegade event handler for item changed.
        /// </summary>
        /// <param name="sender">The object reference.</param>
        /// <param name="ItemChangedEventArgs">Data for sent item changed event.</param>		
        public delegate void ItemChangedEventHandler(object sender, ItemChangedEventArgs ItemChangedEventArgs);
        /// <summary>
        /// The event for item changed.
        /// </summary>		
        public event ItemChangedEventHandler ItemChangedEvent;

        /// <summary>
        /// Contructor for LDictionary
        /// </summary>
        public LDictionary()
            : base()
        {

        }

        /// <summary>
        /// EventArgs class for LDictionary
        /// </summary>		
        public class AddEventArgs : EventArgs
        {
            private TKey _key;
            private TValue _value;

            public AddEventArgs(TKey key, TValue value)
            {
                _key = key;
                _value = value;
            }

            public TKey Key { get { return _key; } }
            public TValue Value { get { return _value; } }
        }

        /// <summary>
        /// EventArgs class for LDictionary
        /// </summary>
        public class RemoveEventArgs : EventArgs
        {
            private TKey _key;

            public RemoveEventArgs(TKey key)
            {
                _key = key;
            }

            public TKey Key { get { return _key; } }
        }

        /// <summary>
        /// EventArgs class for LDictionary
        /// </summary>		
        public class ItemChangedEventArgs : EventArgs
        {
            private TKey _key;
            private TValue _value;

            public ItemChangedEventArgs(TKey key, TValue value)
            {
                _key = key;
                _value = value;
            }

            public TKey Key { get { return _key; } }
            public TValue Value { get { return _value; } }

        }

        // .Add(TKey key, TValue value)
        public new void Add(TKey key, TValue value)
        {
            // event handler
            if (AddEvent != null && !ContainsKey(key))
                AddEvent(this, new AddEventArgs(key, value));
            // These members hide the base ones rather than override them, so calls through a
            // Dictionary or IDictionary reference raise no events. AddEvent fires before insertion
            // and only for a new key. For a duplicate key no event fires and base.Add then throws
            // ArgumentException.
            base.Add(key, value);
        }

        // .Remove(TKey key)
        public new bool Remove(TKey key)
        {
            // event handler
            if (RemoveEvent != null && ContainsKey(key))
                RemoveEvent(
                    this, new RemoveEventArgs(key));
            // RemoveEvent fires only for a present key and before removal, so the entry is still
            // visible to the handler.
            return base.Remove(key);
        }

        // [TKey key]
        new public TValue this[TKey key]
        {
            get
            {
                // A missing key throws KeyNotFoundException, as in Dictionary.
                return (base[key]);
            }


            // Fires on every assignment, before the store. This includes assigning the same value
            // and adding a new key, and in the new-key case AddEvent is not raised.
            set
            {
                // event handler
                if (ItemChangedEvent != null)
                    ItemChangedEvent(this, new ItemChangedEventArgs(key, value));
                        
                // item must be acessed like this				
                base[key] = value;
            }
        }
    }
}
