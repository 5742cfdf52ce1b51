/*
 * Keeps menu items in order while letting them be found by name. A list holds the items, and a
 * dictionary maps each name to the index of its first occurrence. Every change that can shift or
 * replace items rebuilds the map with UpdateKeys, while Add only appends one entry and Clear
 * empties both. A lookup by name therefore returns the earliest item with that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FengShui
{
    public class MenuItemCollection : IList<MenuItem>
    {
        private List<MenuItem> items;
        private Dictionary<string, int> keys;

        public MenuItemCollection()
        {
            items = new List<MenuItem>();
            keys = new Dictionary<string, int>();
        }

        #region IList<MenuItem> Members

        public int IndexOf(MenuItem item)
        {
            return items.IndexOf(item);
        }

        public void Insert(int index, MenuItem item)
        {
            items.Insert(index, item);
            UpdateKeys();
        }

        public void RemoveAt(int index)
        {
            items.RemoveAt(index);
            UpdateKeys();
        }

        public MenuItem this[int index]
        {
            get
            {
                return items[index];
            }
            set
            {
                items[index] = value;
                UpdateKeys();
            }
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for an unknown name. The setter replaces the item
        /// at that name's index and then rebuilds the map, since the new item may carry a different
        /// name.
        /// </summary>
        public MenuItem this[string key]
        {
            get
            {
                return this[keys[key]];
            }
            set
            {
                items[keys[key]] = value;
                UpdateKeys();
            }
        }

        public bool TryGetValue(string key, out MenuItem item)
        {
            int index;
            if (keys.TryGetValue(key, out index))
            {
                item = items[index];
                return true;
            }
            else
            {
                item = null;
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the map in one pass over the list, keeping only the first index of a repeated
        /// name. The cost grows with the item count on every insert, remove or replace. A null name
        /// makes ContainsKey throw ArgumentNullException.
        /// </summary>
        private void UpdateKeys()
        {
            keys.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                if (!(keys.ContainsKey(items[i].name)))
                    keys.Add(items[i].name, i);
            }
        }

        #endregion

        #region ICollection<MenuItem> Members

        public void Add(MenuItem item)
        {
            items.Add(item);
            // Appending shifts no earlier index, so adding one entry gives the same map a full
            // rebuild would. If the name already exists, the new item is reachable only by index.
            if (!(keys.ContainsKey(item.name)))
                keys.Add(item.name, items.Count - 1);
        }

        public void Clear()
        {
            items.Clear();
            keys.Clear();
        }

        public bool Contains(MenuItem item)
        {
            return items.Contains(item);
        }

        public bool ContainsKey(string key)
        {
            return keys.ContainsKey(key);
        }

        public void CopyTo(MenuItem[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(MenuItem item)
        {
            if (items.Remove(item))
            {
                UpdateKeys();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removes only the first item with the name. For names a, b, a, Remove("a") leaves b, a,
        /// and the rebuild maps a to 1, so the second a becomes reachable by name.
        /// </summary>
        public bool Remove(string key)
        {
            int index;
            if (keys.TryGetValue(key, out index))
            {
                items.RemoveAt(index);
                UpdateKeys();
                return true;
            }
            return false;
        }

        #endregion

        #region IEnumerable<MenuItem> Members

        /// <summary>
        /// Returns the list's own enumerator, so changing the collection during enumeration throws
        /// InvalidOperationException on the next step.
        /// </summary>
        public IEnumerator<MenuItem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        #endregion
    }
}
